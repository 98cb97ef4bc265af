/*
 * Provides a COM-visible conversation window in which every property and method throws
 * LoggedNotImplementedException. Callers can bind to the type but get an exception on any member
 * access.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Office.Uc;

namespace OfficeIntegrationServer.Uc.Automation
{
    [ComVisible(true)]
    public class ConversationWindow : global::Microsoft.Office.Uc.ConversationWindow
    {
        /// <summary>
        /// Declared for the interface; nothing in this class raises it, so subscribers are never
        /// called from here.
        /// </summary>
        public event _IConversationWindowEvents_OnNeedsSizeChangeEventHandler OnNeedsSizeChange;
        /// <summary>
        /// Also never raised in this class.
        /// </summary>
        public event _IConversationWindowEvents_OnNeedsAttentionEventHandler OnNeedsAttention;

        /// <summary>
        /// Every getter below throws when read, including Handle and ParentWindow, so no window
        /// geometry or handle is available.
        /// </summary>
        public Conversation Conversation => throw new LoggedNotImplementedException();

        public int Left => throw new LoggedNotImplementedException();

        public int Top => throw new LoggedNotImplementedException();

        public int Width => throw new LoggedNotImplementedException();

        public int Height => throw new LoggedNotImplementedException();

        public bool IsDocked => throw new LoggedNotImplementedException();

        public bool IsFullScreen => throw new LoggedNotImplementedException();

        public long Handle => throw new LoggedNotImplementedException();

        public long ParentWindow => throw new LoggedNotImplementedException();

        /// <summary>
        /// Each window operation below also throws, before any move, resize, dock or close can take
        /// place.
        /// </summary>
        public void Move(int left, int top) => throw new LoggedNotImplementedException();

        public void Resize(int width, int height) => throw new LoggedNotImplementedException();

        public void MoveAndResize(int left, int top, int width, int height) => throw new LoggedNotImplementedException();

        public void Close() => throw new LoggedNotImplementedException();

        public void Dock(long parentHwnd) => throw new LoggedNotImplementedException();

        public void Undock() => throw new LoggedNotImplementedException();

        /// <summary>
        /// The extensibility-window calls throw as well, so no AsynchronousOperation is returned
        /// and the callback and state go unused.
        /// </summary>
        public AsynchronousOperation OpenExtensibilityWindow(string applicationId, [IUnknownConstant] object callback, object state) => throw new LoggedNotImplementedException();

        public void CloseExtensibilityWindow(string applicationId) => throw new LoggedNotImplementedException();

        public void FlashExtensibilityWindow(string applicationId, bool flash = true) => throw new LoggedNotImplementedException();
    }
}
