/*
 * A TextWriter that sends text to a RichTextBox by appending each written char or string to its
 * Text property; Encoding reports ASCII.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace SolneNix
{
	public class GUIConsoleWriter : TextWriter
	{
		private RichTextBox textbox;

		public GUIConsoleWriter(RichTextBox textbox)
		{
			this.textbox = textbox;
		}

		public override void Write(Char value)
		{
			textbox.Text = textbox.Text + value.ToString ();
		}

		public override void Write(String value)
		{
			textbox.Text = textbox.Text + value;
		}

		public override System.Text.Encoding Encoding
		{
			get
			{
				return System.Text.Encoding.ASCII;
			}
		}
	}
}
