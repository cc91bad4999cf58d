/*
 * Formats a double with the fixed-point "F" specifier under the en-US culture rather than the
 * current thread culture, so 3.14159 becomes "3.14" with en-US's default two decimals.
 */
using System.Globalization;

namespace Quest.Reactive.Extensions
{
	public static class NumberFixedFormatExtensions
	{
		private const string C_FixedCulture = "en-US";
		private const string C_FixedPointFormatSpecifier = "F";

		public static string ToStringWithStandardFormat ( this double aValue )
		{
			return aValue.ToString( C_FixedPointFormatSpecifier , CultureInfo.CreateSpecificCulture( C_FixedCulture ) );
		}
	}
}
