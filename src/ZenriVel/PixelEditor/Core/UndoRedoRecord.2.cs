namespace ZenriVel.PixelEditor.Core
{
    /// <summary>
    /// Pairs an operation with the data it is called with. After the parameterless constructor,
    /// Execute throws until SetInfo supplies an operation.
    /// </summary>
    public class UndoRedoRecord<T> : IUndoRedoRecord
    {
        UndoRedoOperation<T> _operation;
        T _undoData;
        string _description;

        public UndoRedoRecord()
        {
        }

        public UndoRedoRecord(UndoRedoOperation<T> operation, T undoData, string description = "")
        {
            SetInfo(operation, undoData, description);
        }

        public void SetInfo(UndoRedoOperation<T> operation, T undoData, string description = "")
        {
            _operation = operation;
            _undoData = undoData;
            _description = description;
        }

        public void Execute()
        {
            _operation(_undoData);
        }

        public string Name { get { return _description; } }

    }
}
