using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// The registered log providers and the log levels: a default one and optional ones per tag.
	/// </summary>
	public static class LogConfiguration
	{
		private static readonly object _lock = new object();
		private static LogProvider[] _logProviders = new LogProvider[0];
		private static Dictionary<string, LogLevel> _tagLogLevels = new Dictionary<string, LogLevel>();
		private static volatile LogLevel _defaultLogLevel = LogLevel.Info;

		public static LogLevel DefaultLogLevel
		{
			get { return _defaultLogLevel; }
			set { _defaultLogLevel = value; }
		}

		public static LogProvider[] LogProviders
		{
			get { return _logProviders; }
		}

		public static bool HasProviders
		{
			get { return _logProviders.Length > 0; }
		}

		public static void AddProvider(LogProvider provider)
		{
			if (provider == null)
			{
				return;
			}
			lock (_lock)
			{
				var providers = new List<LogProvider>(_logProviders);
				if (!providers.Contains(provider))
				{
					providers.Add(provider);
					_logProviders = providers.ToArray();
				}
			}
		}

		public static bool RemoveProvider(LogProvider provider)
		{
			lock (_lock)
			{
				var providers = new List<LogProvider>(_logProviders);
				var removed = providers.Remove(provider);
				_logProviders = providers.ToArray();
				return removed;
			}
		}

		public static LogLevel GetTagLogLevel(string tag)
		{
			if (tag != null)
			{
				lock (_lock)
				{
					LogLevel level;
					if (_tagLogLevels.TryGetValue(tag, out level))
					{
						return level;
					}
				}
			}
			return _defaultLogLevel;
		}

		public static void SetTagLogLevel(string tag, LogLevel level)
		{
			lock (_lock)
			{
				_tagLogLevels[tag] = level;
			}
		}
	}
}
