/*
 * Provides an undo step that stores a delegate and the data to pass to it, along with a stack made
 * from a List whose front item is the top.
 */
using System.Collections.Generic;

namespace ZenriVel.PixelEditor.Core
{
    public class UndoRedoRecord<T> : IUndoRedoRecord
    {
        private UndoRedoOperation<T> _operation;
        private T _undoData;
        private string _description;

        /// <summary>
        /// A record made with this constructor needs SetInfo before Execute, because the operation
        /// starts out null.
        /// </summary>
        public UndoRedoRecord()
        {

        }

        public UndoRedoRecord(UndoRedoOperation<T> operation, T undoData, string description = "")
        {
            SetInfo(operation, undoData, description);
        }

        public void SetInfo(UndoRedoOperation<T> operation, T undoData, string description="")
        {
            _operation = operation;
            _undoData = undoData;
            _description = description;
        }

        /// <summary>
        /// Calls the stored operation with the data captured in SetInfo; running it again passes
        /// the same data.
        /// </summary>
        public void Execute()
        {
            _operation(_undoData);
        }

        public string Name { get { return _description; } }
    }
}
