/*
 * Forwards an ad-script command that carries an event name and a value to the SDK command handler,
 * passing both strings unchanged to actionWithValue. The handler is stored at construction.
 * execute checks both keys before any call, so a missing key throws ArgumentException and the
 * handler is never reached.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DraleRel.adplay
{
    internal class MRAIDActionWithValueCommand : MRAIDCommand
    {
        private ISDKCommandInterface commandHandler;
        
        public MRAIDActionWithValueCommand(Dictionary<string, string> cmdParams, ISDKCommandInterface cmdHandler)
            : base(cmdParams)
        {
            this.commandHandler = cmdHandler;
        }

        protected override async Task execute()
        {
            // A null handler turns the command into a no-op, and the parameters are not checked at
            // all.
            if (this.commandHandler != null)
            {
                if (!this.commandParams.ContainsKey("event"))
                {
                    throw new ArgumentException("event param does not exist", "error");
                }

                if (!this.commandParams.ContainsKey("value"))
                {
                    throw new ArgumentException("value param does not exist", "error");
                }

                await this.commandHandler.actionWithValue(this.commandParams["event"], this.commandParams["value"]);
            }
        }
    }
}
