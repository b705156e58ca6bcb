/*
 * Tells the SDK command handler that the ad reached a successful view by calling
 * mraidSuccessfulView; no parameters are read.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DraleRel.adplay
{
    internal class MRAIDSuccessfulViewCommand : MRAIDCommand
    {
        private ISDKCommandInterface commandHandler;
        
        public MRAIDSuccessfulViewCommand(Dictionary<string, string> cmdParams, ISDKCommandInterface cmdHandler)
            : base(cmdParams)
        {
            this.commandHandler = cmdHandler;
        }

        protected override async Task execute()
        {
            // A null handler makes execute complete without reporting anything.
            if (this.commandHandler != null)
            {
                await this.commandHandler.mraidSuccessfulView();
            }
        }
    }
}
