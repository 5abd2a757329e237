/*
 * Debounces a TextBox's edits: each text change restarts a 500 ms DispatcherTimer, and the
 * listener is called once with the current text only after edits pause that long.
 */
using System;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Utils {
	public delegate void TextBoxTimerListenerDelegate(string text);

	public class TextBoxTimerNotifier {

		TextBox textBoxControl;
		DispatcherTimer textChangedTimer;

		TextBoxTimerListenerDelegate listenerDelegate;

		public TextBoxTimerNotifier(TextBox textBox, TextBoxTimerListenerDelegate deleg) {
			textBoxControl = textBox;
			listenerDelegate = deleg;

			textChangedTimer = new DispatcherTimer();
			textChangedTimer.Tick += TextChangedTimerElapsed;

			textBoxControl.TextChanged += textBox_TextChanged;
		}

		/// <summary>
		/// Cancels a pending notification, but the TextChanged handler stays attached, so a later
		/// edit starts the timer again.
		/// </summary>
		public void Stop() {
			textChangedTimer.Stop();
		}

		void textBox_TextChanged(object sender, TextChangedEventArgs e) {
			// Stopping before starting resets the countdown, so rapid keystrokes keep postponing
			// the notification.
			textChangedTimer.Stop();
			textChangedTimer.Interval = TimeSpan.FromMilliseconds(500);
			textChangedTimer.Start();
		}

		private void TextChangedTimerElapsed(object sender, EventArgs e) {
			// Stopping here makes each countdown fire only once until the next edit.
			textChangedTimer.Stop();

			listenerDelegate?.Invoke(textBoxControl.Text);
		}
	}
}
