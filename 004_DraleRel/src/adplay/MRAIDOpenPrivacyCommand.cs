/*
 * Opens the privacy page through the handler's openPrivacyAsync, passing a percent-decoded url
 * when the script supplies one.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DraleRel.adplay
{
    internal class MRAIDOpenPrivacyCommand : MRAIDCommand
    {
        private ISDKCommandInterface commandHandler;

        public MRAIDOpenPrivacyCommand(Dictionary<string, string> cmdParams, ISDKCommandInterface cmdHandler)
            : base(cmdParams)
        {
            this.commandHandler = cmdHandler;
        }

        protected override async Task execute()
        {
            if (this.commandHandler != null)
            {
                // The url parameter is optional. Without it, openPrivacyAsync receives null
                // instead of the command throwing as the open command does.
                string url = null;
                if (this.commandParams.ContainsKey("url"))
                {
                    url = Uri.UnescapeDataString(this.commandParams["url"]);
                }
                await this.commandHandler.openPrivacyAsync(url);
            }
        }
    }
}
