namespace ZenriVel.PixelEditor.Core
{
    /// <summary>
    /// The handler takes the stored undo data as its argument.
    /// </summary>
    public delegate void UndoRedoOperation<T>(T undoData);
    /// <summary>
    /// common interface required by all undo/redo records.
    /// </summary>
    public interface IUndoRedoRecord
    {
        /// <summary>
        /// Runs the recorded operation.
        /// </summary>
        void Execute();
        string Name { get; }
    }
}
