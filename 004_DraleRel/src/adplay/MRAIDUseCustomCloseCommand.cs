/*
 * Passes the ad script's sdkCloseButton setting as a raw string to the handler's
 * useCustomCloseAsync. The dictionary must hold only that one key; otherwise ArgumentException is
 * thrown before the handler runs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DraleRel.adplay
{
    internal class MRAIDUseCustomCloseCommand : MRAIDCommand
    {
        private ISDKCommandInterface commandHandler;
        
        public MRAIDUseCustomCloseCommand(Dictionary<string, string> cmdParams, ISDKCommandInterface cmdHandler)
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

                if (!this.commandParams.ContainsKey("sdkCloseButton"))
                {
                    throw new ArgumentException("sdkCloseButton param does not exist", "sdkCloseButton");
                }

                // A FormatException raised while the handler interprets the string is rethrown as
                // ArgumentException named useCustomClose. Callers therefore see the same exception
                // type as for missing or extra parameters.
                try
                {
                    await this.commandHandler.useCustomCloseAsync(this.commandParams["sdkCloseButton"]);

                }
                catch (FormatException e)
                {
                    throw new ArgumentException(e.ToString(), "useCustomClose");
                }
            }
        }
    }
}
