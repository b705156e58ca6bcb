/*
 * Passes an error code from the ad script to the handler's errorAsync. The parameter dictionary
 * must hold exactly one entry, keyed code. Anything else throws ArgumentException before the
 * handler is called.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DraleRel.adplay
{
    internal class MRAIDErrorCommand : MRAIDCommand
    {
        private ISDKCommandInterface commandHandler;
        
        public MRAIDErrorCommand(Dictionary<string, string> cmdParams, ISDKCommandInterface cmdHandler)
            : base(cmdParams)
        {
            this.commandHandler = cmdHandler;
        }

        protected override async Task execute()
        {
            if (this.commandHandler != null)
            {
                // The count is checked before the key, so a dictionary holding code plus one extra
                // key fails here even though code is present.
                if (this.commandParams.Count != 1)
                {
                    throw new ArgumentException("can only take one param for this API");
                }

                if (!this.commandParams.ContainsKey("code"))
                {
                    throw new ArgumentException("code param does not exist", "error");
                }

                await this.commandHandler.errorAsync(this.commandParams["code"]);
            }
        }
    }
}
