/*
 * Asks the SDK command handler to close the ad by calling closeAsync with false; the parameter
 * dictionary is never read.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DraleRel.adplay
{
    internal class MRAIDCloseCommand : MRAIDCommand
    {
        private ISDKCommandInterface commandHandler;
        
        public MRAIDCloseCommand(Dictionary<string, string> cmdParams, ISDKCommandInterface cmdHandler)
            : base(cmdParams)
        {
            this.commandHandler = cmdHandler;
        }

        protected override async Task execute()
        {
            // With no handler, execute finishes without closing anything.
            if (this.commandHandler != null)
            {
                await this.commandHandler.closeAsync(false);
            }
        }

        /// <summary>
        /// Reports that this command needs no completion notification.
        /// </summary>
        public override bool IsNeedNotifyComplete()
        {
            return false;
        }
    }
}
