/*
 * Turns a button into a hold-to-talk control. Press runs when the left pointer is captured or
 * Space goes down, and release runs when that same input ends. The handler hooks the button's
 * native platform view. It hooks it again whenever the MAUI handler changes, and cancels a held
 * press when the button unloads or loses focus. At most one source holds a press at a time: a
 * pointer press is refused while Space is held, and the reverse. Release runs once for each press.
 */
namespace PttVox.Client;

/// <summary>Makes pointer and Space-bar PTT remain exactly bounded while Windows keeps the button Pressed.</summary>
public static partial class TalkPressBehavior
{
    /// <summary>
    /// The button's event subscriptions capture the handler, which keeps it alive for as long as
    /// the button is.
    /// </summary>
    public static void Attach(Button button, Action press, Action release) =>
        new AttachedHandler(button, press, release).UpdateHandler();

    private sealed partial class AttachedHandler
    {
        private readonly Button button;
        private readonly Action press;
        private readonly Action release;
        private Microsoft.UI.Xaml.Controls.Button? native;
        /// <summary>
        /// Pointer that started the current press; it is null when no pointer holds one.
        /// </summary>
        private uint? pointerId;
        private bool spaceHeld;

        public AttachedHandler(Button button, Action press, Action release)
        {
            this.button = button;
            this.press = press;
            this.release = release;
            button.HandlerChanged += (_, _) => UpdateHandler();
            button.Unloaded += (_, _) => Cancel();
        }

        public void UpdateHandler()
        {
            // Unhooks the old native view before taking the new one. A press still held on the old
            // view is released, so talk cannot stay on.
            if (native is not null)
            {
                native.RemoveHandler(Microsoft.UI.Xaml.UIElement.PointerPressedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler(PointerDown));
                native.RemoveHandler(Microsoft.UI.Xaml.UIElement.PointerReleasedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler(PointerEnd));
                native.RemoveHandler(Microsoft.UI.Xaml.UIElement.PointerCanceledEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler(PointerEnd));
                native.RemoveHandler(Microsoft.UI.Xaml.UIElement.PointerCaptureLostEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler(PointerEnd));
                native.RemoveHandler(Microsoft.UI.Xaml.UIElement.KeyDownEvent, new Microsoft.UI.Xaml.Input.KeyEventHandler(KeyDown));
                native.RemoveHandler(Microsoft.UI.Xaml.UIElement.KeyUpEvent, new Microsoft.UI.Xaml.Input.KeyEventHandler(KeyUp));
                native.LostFocus -= LostFocus;
                Cancel();
            }

            native = button.Handler?.PlatformView as Microsoft.UI.Xaml.Controls.Button;
            if (native is null) return;
            // The native button marks pointer events handled for its own click logic. Without this
            // flag these handlers would not receive them.
            const bool handledEventsToo = true;
            native.AddHandler(Microsoft.UI.Xaml.UIElement.PointerPressedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler(PointerDown), handledEventsToo);
            native.AddHandler(Microsoft.UI.Xaml.UIElement.PointerReleasedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler(PointerEnd), handledEventsToo);
            native.AddHandler(Microsoft.UI.Xaml.UIElement.PointerCanceledEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler(PointerEnd), handledEventsToo);
            native.AddHandler(Microsoft.UI.Xaml.UIElement.PointerCaptureLostEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler(PointerEnd), handledEventsToo);
            native.AddHandler(Microsoft.UI.Xaml.UIElement.KeyDownEvent, new Microsoft.UI.Xaml.Input.KeyEventHandler(KeyDown), handledEventsToo);
            native.AddHandler(Microsoft.UI.Xaml.UIElement.KeyUpEvent, new Microsoft.UI.Xaml.Input.KeyEventHandler(KeyUp), handledEventsToo);
            native.LostFocus += LostFocus;
        }

        private void PointerDown(object _, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs args)
        {
            // The press is refused when Space is already held, when another pointer owns the
            // press, or when the left button is not down.
            if (native is null || spaceHeld || (pointerId is not null) || !args.GetCurrentPoint(native).Properties.IsLeftButtonPressed)
                return;
            native.Focus(Microsoft.UI.Xaml.FocusState.Pointer);
            // Press runs only if capture succeeds. Capture keeps release and cancel events coming
            // even when the pointer leaves the button.
            if (native.CapturePointer(args.Pointer))
            {
                pointerId = args.Pointer.PointerId;
                args.Handled = true;
                press();
            }
        }

        private void PointerEnd(object _, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs args)
        {
            // Only the pointer that started the press can end it. This one handler covers release,
            // cancel and lost capture.
            if (pointerId is null || pointerId != args.Pointer.PointerId)
                return;
            pointerId = null;
            native?.ReleasePointerCapture(args.Pointer);
            args.Handled = true;
            release();
        }

        private void KeyDown(object _, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs args)
        {
            // Space counts only while the button has focus. It is marked handled even when ignored
            // below, so it goes no further.
            if (args.Key != Windows.System.VirtualKey.Space || native is null || native.FocusState == Microsoft.UI.Xaml.FocusState.Unfocused)
                return;
            args.Handled = true;
            // WasKeyDown filters out auto-repeat, so holding Space runs press only once.
            if (spaceHeld || pointerId is not null || args.KeyStatus.WasKeyDown)
                return;
            spaceHeld = true;
            press();
        }

        private void KeyUp(object _, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs args)
        {
            // Only a Space press started here is released; a Space release that started elsewhere
            // is ignored.
            if (args.Key != Windows.System.VirtualKey.Space || !spaceHeld)
                return;
            spaceHeld = false;
            args.Handled = true;
            release();
        }

        private void LostFocus(object _, Microsoft.UI.Xaml.RoutedEventArgs __) => Cancel();

        // Ends a press that is still held: the pointer capture is let go and the talk released.
        private void Cancel()
        {
            // Both flags are cleared before release runs, so a later Cancel or PointerEnd finds
            // nothing held and cannot release a second time.
            if (pointerId is null && !spaceHeld)
                return;
            pointerId = null;
            spaceHeld = false;
            native?.ReleasePointerCaptures();
            release();
        }
    }
}
