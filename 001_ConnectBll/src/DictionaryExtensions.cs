/*
 * Dictionary lookups that return a caller-given default instead of throwing when the key is
 * absent; GetInt also converts the found value with Convert.ToInt32.
 */
using System.Collections.Generic;
using System;

namespace Connect.Bll
{
	public static class DictionaryExtensions
	{
		public static TVal Get<TKey, TVal>(this Dictionary<TKey, TVal> dict, TKey key, TVal defaultValue = default(TVal)) {
			TVal retVal;
			return dict.TryGetValue(key, out retVal) ? retVal : defaultValue;
		}

		public static int GetInt<TKey, TVal>(this Dictionary<TKey, TVal> dict, TKey key, int defaultValue = default(int))
		{
			TVal retVal;
			return dict.TryGetValue(key, out retVal) ? Convert.ToInt32(retVal): defaultValue;
		}
	}
}
