/*
 * Opens a URL requested by the ad script through the handler's openAsync, after percent-decoding
 * the url parameter.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DraleRel.adplay
{
    internal class MRAIDOpenCommand : MRAIDCommand
    {
        private ISDKCommandInterface commandHandler;

        public MRAIDOpenCommand(Dictionary<string, string> cmdParams, ISDKCommandInterface cmdHandler)
            : base(cmdParams)
        {
            this.commandHandler = cmdHandler;
        }

        protected override async Task execute()
        {
            if (this.commandHandler != null)
            {
                if (!this.commandParams.ContainsKey("url"))
                {
                    throw new ArgumentException("url param does not exist", "open");
                }
                // UnescapeDataString decodes percent escapes, so a%2Fb reaches openAsync as a/b.
                // Any parameters other than url are ignored.
                await this.commandHandler.openAsync(Uri.UnescapeDataString(this.commandParams["url"]));
            }
        }
    }
}
