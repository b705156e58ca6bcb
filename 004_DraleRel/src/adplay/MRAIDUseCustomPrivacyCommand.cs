/*
 * Sends the ad script's useCustomPrivacy value, unparsed, to the handler's useCustomPrivacyAsync.
 * The dictionary must contain exactly that single key. A wrong count or key name throws
 * ArgumentException, and the handler is not called.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DraleRel.adplay
{
    internal class MRAIDUseCustomPrivacyCommand : MRAIDCommand
    {
        private ISDKCommandInterface commandHandler;
        
        public MRAIDUseCustomPrivacyCommand(Dictionary<string, string> cmdParams, ISDKCommandInterface cmdHandler)
            : base(cmdParams)
        {
            this.commandHandler = cmdHandler;
        }

        protected override async Task execute()
        {
            if (this.commandHandler != null)
            {
                if (this.commandParams.Count != 1)
                {
                    throw new ArgumentException("can only take one param for this API");
                }

                if (!this.commandParams.ContainsKey("useCustomPrivacy"))
                {
                    throw new ArgumentException("useCustomPrivacy param does not exist", "useCustomPrivacy");
                }

                // Unlike the custom-close command, this command catches no FormatException, so any
                // exception from the handler propagates as thrown.
                await this.commandHandler.useCustomPrivacyAsync(this.commandParams["useCustomPrivacy"]);
            }
        }
    }
}
