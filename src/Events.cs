/*
 * Progress reporting: a handler delegate plus event arguments whose current and maximum positions
 * are fixed at construction, with a Cancel flag any handler may set.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;

namespace Velletec.Library.DataAccess
{
	public delegate void ProgressEventHandler(object sender, ProgressEventArgs progressEventArgs);
	
	public class ProgressEventArgs:EventArgs
	{
		private long _current, _max;
		private bool _cancel;

		public long Current
		{
			get { return _current; }
		}

		public long Max
		{
			get { return _max; }
		}

		public bool Cancel
		{
			get { return _cancel; }
			set { _cancel = value; }
		}

		public ProgressEventArgs(long current, long max)
		{
			_current = current;
			_max = max;
		}
	}
}
