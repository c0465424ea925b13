using System;

namespace BRASATEC.Application
{
    public delegate void DirtyEventHandler(object sender, DirtyEventArgs e);

    public class DirtyEventArgs : EventArgs
    {
        public static readonly DirtyEventArgs Dirty = new DirtyEventArgs(true);
        public static readonly DirtyEventArgs NotDirty = new DirtyEventArgs(false);

        public bool IsDirty { get; private set; }

        private DirtyEventArgs(bool bDirty)
        {
            IsDirty = bDirty;
        }
    }

    /// <summary>
    /// An object that tracks unsaved changes and tells its listeners when that state changes.
    /// </summary>
    public interface ISupportDirtyEvents
    {
        event DirtyEventHandler DirtyChanged;
        bool IsDirty { get; }
        void SetDirty();
        void ClearDirty();
    }
}
