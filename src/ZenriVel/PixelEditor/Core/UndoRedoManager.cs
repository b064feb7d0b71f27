/*
 * Keeps the undo and redo stacks. An operation pushed during normal editing goes on the undo stack
 * and clears the redo stack. Undo runs the top undo record; what that record pushes while it runs
 * is its inverse and lands on the redo stack, and Redo does the same the other way round. Records
 * pushed inside StartTransaction are grouped, so one Undo reverses them all.
 */
using System;
using System.Collections.Generic;

namespace ZenriVel.PixelEditor.Core
{
    public class UndoRedoManager
    {
        private readonly List<IUndoRedoRecord> m_UndoStack = new List<IUndoRedoRecord>();
        private readonly List<IUndoRedoRecord> m_RedoStack = new List<IUndoRedoRecord>();
        private bool m_Undoing;
        private bool m_Redoing;
        private TransactionRecord m_Transaction;

        public event EventHandler UndoStackStatusChanged;
        public event EventHandler RedoStackStatusChanged;

        public int UndoCount => m_UndoStack.Count;
        public int RedoCount => m_RedoStack.Count;

        public void Push<T>(UndoRedoOperation<T> operation, T undoData, string description)
        {
            Push(new UndoRedoRecord<T>(operation, undoData, description));
        }

        private void Push(IUndoRedoRecord record)
        {
            if (m_Transaction != null)
            {
                m_Transaction.Records.Add(record);
                return;
            }
            if (m_Undoing)
            {
                m_RedoStack.Push(record);
                FireRedoStackStatusChanged();
                return;
            }
            m_UndoStack.Push(record);
            if (!m_Redoing && m_RedoStack.Count > 0)
            {
                m_RedoStack.Clear();
                FireRedoStackStatusChanged();
            }
            FireUndoStackStatusChanged();
        }

        /// <summary>
        /// Disposing the result ends the group and pushes it as one record; a nested call joins
        /// the group already open.
        /// </summary>
        public IDisposable StartTransaction()
        {
            if (m_Transaction != null)
                return new TransactionRecord(this, false);
            m_Transaction = new TransactionRecord(this, true);
            return m_Transaction;
        }

        public void Undo()
        {
            if (m_UndoStack.Count == 0)
                return;
            var record = m_UndoStack.Pop();
            FireUndoStackStatusChanged();
            m_Undoing = true;
            try
            {
                using (StartTransaction())
                    record.Execute();
            }
            finally
            {
                m_Undoing = false;
            }
        }

        public void Redo()
        {
            if (m_RedoStack.Count == 0)
                return;
            var record = m_RedoStack.Pop();
            FireRedoStackStatusChanged();
            m_Redoing = true;
            try
            {
                using (StartTransaction())
                    record.Execute();
            }
            finally
            {
                m_Redoing = false;
            }
        }

        protected virtual void FireUndoStackStatusChanged()
        {
            UndoStackStatusChanged?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void FireRedoStackStatusChanged()
        {
            RedoStackStatusChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Runs its records newest first, which reverses the order they were done in.
        /// </summary>
        private class TransactionRecord : IUndoRedoRecord, IDisposable
        {
            public readonly List<IUndoRedoRecord> Records = new List<IUndoRedoRecord>();
            private readonly UndoRedoManager m_Manager;
            private readonly bool m_Owner;

            public TransactionRecord(UndoRedoManager manager, bool owner)
            {
                m_Manager = manager;
                m_Owner = owner;
            }

            public string Name => Records.Count > 0 ? Records[0].Name : string.Empty;

            public void Execute()
            {
                for (int i = Records.Count - 1; i >= 0; i--)
                    Records[i].Execute();
            }

            public void Dispose()
            {
                if (!m_Owner)
                    return;
                m_Manager.m_Transaction = null;
                if (Records.Count == 1)
                    m_Manager.Push(Records[0]);
                else if (Records.Count > 1)
                    m_Manager.Push(this);
            }
        }
    }
}
