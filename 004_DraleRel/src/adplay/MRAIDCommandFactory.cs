/*
 * Maps a command name to a new MRAID command object built from the given parameters and handler,
 * or returns null when the name matches no case.
 */
using System.Collections.Generic;

namespace DraleRel.adplay
{
	internal static class MRAIDCommandFactory
	{
		/// <summary>
		/// Each call builds a fresh command; the parameter dictionary and handler go unchanged to
		/// the chosen constructor.
		/// </summary>
		public static MRAIDCommand createMRAIDCommand(string commandName, Dictionary<string, string> commandParams, ISDKCommandInterface cmdHandler)
		{
			// Stays null for unknown names, the empty string or a null name, since a switch on a
			// null string matches no case.
			MRAIDCommand mRAIDCommand = null;
			// Matching is ordinal and case-sensitive; the names come from Uri.Host, which is lower
			// case, so every key is lower case.
			switch (commandName)
			{
				case "setorientationproperties": mRAIDCommand = new MRAIDSetOrientationCommand(commandParams, cmdHandler); break;
				case "open": mRAIDCommand = new MRAIDOpenCommand(commandParams, cmdHandler); break;
				case "usecustomclose": mRAIDCommand = new MRAIDUseCustomCloseCommand(commandParams, cmdHandler); break;
				case "usecustomprivacy": mRAIDCommand = new MRAIDUseCustomPrivacyCommand(commandParams, cmdHandler); break;
				case "tpat": mRAIDCommand = new MRAIDTpatCommand(commandParams, cmdHandler); break;
				case "openprivacy": mRAIDCommand = new MRAIDOpenPrivacyCommand(commandParams, cmdHandler); break;
				case "close": mRAIDCommand = new MRAIDCloseCommand(commandParams, cmdHandler); break;
				// The name "action" maps to the user interaction command.
				case "action": mRAIDCommand = new MRAIDUserInteractionCommand(commandParams, cmdHandler); break;
				case "actionwithvalue": mRAIDCommand = new MRAIDActionWithValueCommand(commandParams, cmdHandler); break;
				case "error": mRAIDCommand = new MRAIDErrorCommand(commandParams, cmdHandler); break;
				case "successfulview": mRAIDCommand = new MRAIDSuccessfulViewCommand(commandParams, cmdHandler); break;
			}

			// Callers must check for null before using the result.
			return mRAIDCommand;
		}
	}
}
