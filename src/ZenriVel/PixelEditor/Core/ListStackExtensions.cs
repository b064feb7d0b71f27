/*
 * Treats a list of undo/redo records as a stack whose top is index 0: Push inserts at the front,
 * and Pop removes and returns that front item.
 */
using System.Collections.Generic;

namespace ZenriVel.PixelEditor.Core
{
    public static class ListStackExtensions
    {
        public static void Push(this List<IUndoRedoRecord> list, IUndoRedoRecord item)
        {
            list.Insert(0, item);
        }

        public static IUndoRedoRecord Pop(this List<IUndoRedoRecord> list)
        {
            var item = list[0];
            list.RemoveAt(0);
            return item;
        }
    }
}
