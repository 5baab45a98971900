/*
 * Holds variable-tracking state: free names with their tokens, local names with flags, a stack of
 * per-block name lists, the current block and a silencing flag.
 */
namespace DalroMex.Feather.Rule
{
	using System.Collections.Generic;
	using GML.Lexer;

	internal class VarContext
	{
		public Dictionary<string, List<Token>> freeVars;
		public Dictionary<string, VarFlags> localVars;
		public Stack<List<string>> blocks;
		public List<string> currentBlock;
		public bool silenceLocalReadError;

		/// <summary>
		/// All collections start null; nothing here allocates them.
		/// </summary>
		public VarContext()
		{
			freeVars = null;
			localVars = null;
			blocks = null;
			currentBlock = null;
			silenceLocalReadError = false;
		}
	}
}
