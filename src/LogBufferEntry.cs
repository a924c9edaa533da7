/*
 * Holds one piece of log text together with the local time it was created.
 */
using System;

namespace SolneNix
{
	public class LogBufferEntry
	{
		public string Content;
		public DateTime Timestamp;

		public LogBufferEntry (string content)
		{
			this.Content = content;
			this.Timestamp = DateTime.Now;
		}
	}
}
