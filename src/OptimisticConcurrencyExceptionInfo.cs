/*
 * Keeps one concurrency handler per instance id, created on first request. When no
 * InstanceIdProvider is set, every caller shares the handler stored under Guid.Empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace Velletec.Library.DataAccess {
	public class ConcurrencyExceptionHandler {
		private static ConcurrentDictionary<Guid, ConcurrencyExceptionHandler> _instances = new ConcurrentDictionary<Guid, ConcurrencyExceptionHandler>();
		public static InstanceIdDelegate InstanceIdProvider;
		public event ConcurrencyExceptionEventHandler ConcurrencyOccured;

		internal bool IsHandled {
			get {
				// A handler counts as handled only while at least one subscriber is attached.
				return ConcurrencyOccured != null;
			}
		}

		private ConcurrencyExceptionHandler() {
		}

		public static ConcurrencyExceptionHandler Instance {
			get {
				Guid instanceId = Guid.Empty;
				if (InstanceIdProvider != null)
					instanceId = InstanceIdProvider();
				// GetOrAdd gives every caller the one handler stored for the id.
				return _instances.GetOrAdd( instanceId, id => new ConcurrencyExceptionHandler() );
			}
		}

		/// <summary>
		/// Without a subscriber, the returned args keep the default Decision, Overwrite, because it
		/// is the enum's first member and so its zero value.
		/// </summary>
		internal ConcurrencyExceptionEventArgs RaiseEvent(object sender) {
			ConcurrencyExceptionEventArgs arg = new ConcurrencyExceptionEventArgs();
			if (IsHandled)
				ConcurrencyOccured( sender, arg );
			return arg;
		}
	}

	public class ConcurrencyExceptionEventArgs {
		private Decisions _decision;

		public Decisions Decision {
			get {
				return _decision;
			}
			set {
				_decision = value;
			}
		}

		public enum Decisions {
			Overwrite,
			Discard
		}
	}
}
