using Windows.Foundation;
using Windows.Graphics.Display;
using Windows.ApplicationModel.Core;
using Windows.UI.Core;
using Windows.Foundation.Collections;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Controls;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;

using System.Runtime.InteropServices.WindowsRuntime;
using DraleRel.Util;
using Windows.UI.Xaml.Media;
using DraleRel.DB.Model;

using DraleRel.Network;
using DraleRel.DB;
using DraleRel.JavascriptBridge;

using System.Net.Http;

namespace DraleRel.adplay
{
}
