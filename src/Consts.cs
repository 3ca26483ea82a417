/*
 * Holds five string constants, each equal to its own name, so callers share one spelling.
 */
namespace HexILEditor
{
	public class Consts
	{
		public const string Reflector = "Reflector";
		public const string LastPath = "LastPath";
		public const string LastSaveDir = "LastSaveDir";
		public const string LastBinDir = "LastBinDir";
		public const string De4dotPath = "De4dotPath";
	}
}
