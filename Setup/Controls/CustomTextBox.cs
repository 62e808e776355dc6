/*
 * A TextBox that flags invalid input by tinting its background with an error color and showing a
 * tooltip message, and clears both when the user clicks or focuses it; the three colors are kept
 * in fields that SetColors sets, and the constructor calls it with defaults.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Setup.Controls {
	public partial class CustomTextBox : TextBox {
		private ToolTip m_toolTip;
		private Color m_disabledColor;
		private Color m_wrongColor;
		private Color m_goodColor;

		public CustomTextBox() {
			InitializeComponent();
			SetColors(SystemColors.Window, Control.DefaultBackColor, Color.Pink);
		}

		/// <summary>
		/// Each call disposes the previous tooltip before creating a new one, so at most one stays
		/// attached to the box.
		/// </summary>
		public void ShowError(String message) {
			this.BackColor = m_wrongColor;
			if (m_toolTip != null) {
				m_toolTip.Hide(this);
				m_toolTip.Dispose();
			}

			m_toolTip = new ToolTip();
			m_toolTip.ShowAlways = true;
			m_toolTip.Show(message, this);
		}

		/// <summary>
		/// Passing false hides only the tooltip and leaves the error color in place.
		/// </summary>
		public void HideError(bool changeColor) {
			if (changeColor) {
				this.BackColor = this.Enabled ? m_goodColor : m_disabledColor;
			}

			if (m_toolTip != null) {
				m_toolTip.Hide(this);
			}
		}

		public void HideError() {
			HideError(true);
		}

		public void SetColors(Color goodColor, Color disabledColor, Color wrongColor) {
			m_goodColor = goodColor;
			m_disabledColor = disabledColor;
			m_wrongColor = wrongColor;
		}

		public void Enable() {
			this.Enabled = true;
			this.BackColor = m_goodColor;
		}

		public void Disable() {
			this.Enabled = false;
			this.BackColor = m_disabledColor;
			HideError();
		}

		protected override void OnClick(EventArgs e) {
			HideError();
			base.OnClick(e);
		}

		protected override void OnGotFocus(EventArgs e) {
			HideError();
			base.OnGotFocus(e);
		}
	}
}
