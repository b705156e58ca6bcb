/*
 * Reports a user-interaction event from the ad script to the handler's userInteraction method.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DraleRel.adplay
{
    internal class MRAIDUserInteractionCommand : MRAIDCommand
    {
        private ISDKCommandInterface commandHandler;

        public MRAIDUserInteractionCommand(Dictionary<string, string> cmdParams, ISDKCommandInterface cmdHandler)
            : base(cmdParams)
        {
            this.commandHandler = cmdHandler;
        }

        protected override async Task execute()
        {
            if (this.commandHandler != null)
            {
                // Only the event key is required. Unlike the single-parameter error and TPAT
                // commands, this command allows other keys and ignores them. Without a handler,
                // nothing is checked.
                if (!this.commandParams.ContainsKey("event"))
                {
                    throw new ArgumentException("event param does not exist", "error");
                }

                await this.commandHandler.userInteraction(this.commandParams["event"]);
            }
        }
    }
}
