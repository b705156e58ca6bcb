/*
 * Forwards a tracking event named by the ad script to the handler's tpatAsync. Exactly one
 * parameter, keyed event, is accepted. A wrong count or a missing key throws ArgumentException,
 * and no tracking call is made.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DraleRel.adplay
{
    internal class MRAIDTpatCommand : MRAIDCommand
    {
        private ISDKCommandInterface commandHandler;
        
        public MRAIDTpatCommand(Dictionary<string, string> cmdParams, ISDKCommandInterface cmdHandler)
            : base(cmdParams)
        {
            this.commandHandler = cmdHandler;
        }

        protected override async Task execute()
        {
            if (this.commandHandler != null)
            {
                // The count is tested first, so an empty dictionary fails here with the one-param
                // message rather than the missing-event message.
                if (this.commandParams.Count != 1)
                {
                    throw new ArgumentException("can only take one param for this API");
                }

                if (!this.commandParams.ContainsKey("event"))
                {
                    throw new ArgumentException("event param does not exist", "TPAT");
                }

                await this.commandHandler.tpatAsync(this.commandParams["event"]);
            }
        }
    }
}
