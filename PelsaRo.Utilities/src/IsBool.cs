using System;

namespace PelsaRo.Utilities
{
	public static class IsBool
	{
		/// <summary>
		/// True only for text Boolean.TryParse reads as true; null, unparseable text and "false"
		/// give false.
		/// </summary>
		public static bool TryParseBool(string value)
		{
			if(Boolean.TryParse(value, out bool result))
			{
				if(result)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
            return false;
        }
	}
}
