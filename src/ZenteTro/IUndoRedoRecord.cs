/*
 * Undo and redo contract: a named record that runs itself, plus a typed delegate.
 */
namespace ZenteTro
{
    public delegate void UndoRedoOperation<T>(T undoData);

    public interface IUndoRedoRecord
    {
        void Execute();
        string Name { get; }
    }
}
