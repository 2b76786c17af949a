namespace JallaVik {
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

    /// <summary>
    /// Class that extends the DataGrid to add a double-click event that can be registered by user
    /// </summary>
    public class PrincipalDataGrid : DataGrid {

        /// <summary>
        /// Typical double click timeout, 350 ms
        /// </summary>
        private static readonly int _DOUBLE_CLICK_TIMEOUT = 350;

        private MouseButtonEventHandler _MouseLeftDoubleClick;

        /// <summary>
        /// Inner timer to keep track of the last left click event and determine a double-click event
        /// </summary>
        private System.Threading.Timer _doubleClickTimer;

        /// <summary>
        /// Track the state of a double click (used in IsDoubleClick, CancelDoubleClick, DoubleClickTimer)
        ///       0 - no double click logic is active or the timer timeout occurred (i.o.w, the second
        ///             left-click didn't come before timeout so it's not a double-click)
        ///       1 - double click logic is active and awaiting timer timeout
        /// </summary>
        private int _doubleClickInProgress;

        // Disable the Enter key handling of the data grid.
        protected override void OnKeyDown(KeyEventArgs e) {
            // Suppress key press processing.
            if (e.Key == Key.Enter) {
                // Marking Enter as handled and returning keeps the base grid from acting on it.
                e.Handled = true;
                return;
            }
            // Perform the default processing.
            base.OnKeyDown(e);
        }

        public event MouseButtonEventHandler MouseLeftDoubleClick {
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            add {
                _MouseLeftDoubleClick += value;
            }
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            remove {
                _MouseLeftDoubleClick -= value;
            }
        }

        /// <summary>
        /// Cancel the current double-click check and disable the timer if it's running.
        /// </summary>
        /// <returns> 1 if the double-click check was successfully canceled </returns>
        private int CancelDoubleClick() {
            // Exchange clears the flag and reads its old value in one step, so only one caller
            // sees 1 and stops the timer.
            if (Interlocked.Exchange(ref _doubleClickInProgress, 0) == 1) {
                _doubleClickTimer.Change(Timeout.Infinite, Timeout.Infinite);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Activates and/or monitors the state of the double-click logic
        /// </summary>
        /// <returns>true if the user is double-clicking on the grid</returns>
        private bool IsDoubleClick() {
            // Only the click that moves the state from 0 to 1 arms the timer, so two clicks racing
            // here cannot both start a check.
            if (Interlocked.CompareExchange(ref _doubleClickInProgress, 1, 0) == 0) {
                // If we haven't double-clicked yet, set the timer
                // to go in case we double-click
                if (_doubleClickTimer == null) {
                    // The timer is created lazily on the first click and reused afterwards, firing
                    // once after 350 ms with no repeat period.
                    _doubleClickTimer = new Timer(DoubleClickTimerCallback, null,
                        PrincipalDataGrid._DOUBLE_CLICK_TIMEOUT,
                        Timeout.Infinite);
                } else {
                    _doubleClickTimer.Change(PrincipalDataGrid._DOUBLE_CLICK_TIMEOUT,
                        Timeout.Infinite);
                }
                return false;
            }
            // Reached only while a first click is still pending; the state is reset to 0 inside
            // CancelDoubleClick, so a third click starts a new double-click check instead of
            // firing again.
            return CancelDoubleClick() == 1;
        }

        /// <summary>
        /// Timer timeout callback
        /// </summary>
        /// <param name="state"></param>
        private void DoubleClickTimerCallback(object state) {
            // Runs on a thread-pool thread, so the state is cleared with Interlocked rather than a
            // plain write; once it is 0, the next click counts as a first click.
            Interlocked.Exchange(ref _doubleClickInProgress, 0);
        }

        // Capture left mouse button clicks to detect a double-click.
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
            // Check if mouse is double-clicking
            if (this.IsDoubleClick() && _MouseLeftDoubleClick != null) {
                // When a handler is registered, the second click goes only to the double-click
                // event and the grid's own mouse-up processing is skipped.
                _MouseLeftDoubleClick(this, e);
                return;
            }
            // Perform the default processing.
            base.OnMouseLeftButtonUp(e);
        }

        // De-activate the double-click logic if the user moves the mouse
        protected override void OnMouseMove(MouseEventArgs e) {
            // Any movement between clicks, even a small one, stops the pending check, so two
            // clicks separated by movement never count as a double-click.
            CancelDoubleClick();
            base.OnMouseMove(e);
        }
    }
}
