/*
 * Reads typed values from an ApplicationDataContainer. An absent key returns the type's default or
 * the caller's fallback, and a present key is cast directly to T.
 */
using Windows.Storage;

namespace Valrerex.AdSdk
{
	static class ExtensionMethods
	{
		internal static T GetValue<T>(this ApplicationDataContainer container, string key)
		{
			if (!container.Values.ContainsKey(key))
			{
				return default;
			}

			return (T) container.Values[key];
		}

		internal static T GetValue<T>(this ApplicationDataContainer container, string key, T defaultValue)
		{
			if (!container.Values.ContainsKey(key))
			{
				return defaultValue;
			}

			return (T) container.Values[key];
		}
	}
}
