/*
 * Defines the ad view base class and the queue that carries MRAID commands from the page's script
 * into the SDK, one at a time. AdViewController holds an AdContext and reaches the SDK through the
 * context's mediator. BidirectionAPIMediator stores incoming commands in a list guarded by a
 * one-slot semaphore, and handles them in arrival order. For each command it builds an
 * MRAIDCommand, runs it on the thread pool, and then reports completion to the script side.
 * MRAIDSetOrientationCommand turns orientation parameters into OrientationProperties for the SDK.
 */
using System.Linq;

namespace DraleRel.adplay
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Runtime.Serialization.Json;
    using System.Threading;
    using System.Threading.Tasks;
    using global::DraleRel.adplay;
    using global::DraleRel.api;
    using global::DraleRel.api.events;
    using global::DraleRel.utils;
    using Windows.Foundation;
    using Windows.System.Threading;
    using Windows.UI;
    using Windows.UI.Xaml;
    
    
    /// <summary>
    /// Payload for ActiveStateChanged handlers: true when raised from Active, false when raised
    /// from Deactive.
    /// </summary>
    class ActiveState : EventArgs
    {
        private bool isActive;
        public ActiveState(bool newState)
        {
            this.isActive = newState; 
        }
        public bool IsActive()
        {
            return this.isActive;
        }
    }
    
    /// <summary>
    /// Base for ad views; subclasses supply show, hide, loading and the view element, and the held
    /// AdContext is cleared on Dispose.
    /// </summary>
    abstract class AdViewController : IDisposable
    {
        private AdContext adContext;
        public AdViewController(AdContext adContext)
        {
            this.adContext = adContext;
        }
        /// <summary>
        /// Order matters: the view is shown first, then every handler is awaited, and only then
        /// does activeView run and give the result.
        /// </summary>
        public async Task<Boolean> Active()
        {
            this.show();
            if (this.ActiveStateChanged != null)
            {
                // Handlers are awaited one at a time in subscription order, and their Boolean
                // results are ignored; a handler that throws ends the loop before activeView is
                // reached.
                foreach (ActiveStateChangedDelegate d in this.ActiveStateChanged.GetInvocationList().Cast<ActiveStateChangedDelegate>())
                {
                    await d(this, new ActiveState(true));
                }
            }
            return this.activeView();
        }
        /// <summary>
        /// Mirrors Active: hide first, then handlers with false, then deactiveView gives the
        /// result.
        /// </summary>
        public async Task<Boolean> Deactive()
        {
            this.hide();
            if (this.ActiveStateChanged != null)
            {
                foreach (ActiveStateChangedDelegate d in this.ActiveStateChanged.GetInvocationList().Cast<ActiveStateChangedDelegate>())
                {
                    await d(this, new ActiveState(false));
                }
            }
            return this.deactiveView();
        }
        protected virtual Boolean deactiveView()
        {
            return true;
        }
        protected virtual Boolean activeView()
        {
            return true;
        }
        public virtual Boolean Pause()
        {
            return true;
        }
        public virtual Boolean ContinuePlay()
        {
            return true;
        }
        /// <summary>
        /// After Dispose, getSdkInterface dereferences a null context, so the helpers below need a
        /// live controller.
        /// </summary>
        public virtual void Dispose()
        {
            this.adContext = null;
        }
        /// <summary>
        /// Read through the mediator on each call, so it reflects whatever SDKInterface currently
        /// holds.
        /// </summary>
        protected ISDKCommandInterface getSdkInterface()
        {
            return this.adContext.APIMediator.SDKInterface;
        }
        protected AdContext getAdContext()
        {
            return this.adContext;
        }
        /// <summary>
        /// A public multicast field rather than an event, so outside code can also replace or clear
        /// the whole list.
        /// </summary>
        public AdViewController.ActiveStateChangedDelegate ActiveStateChanged;
        public delegate Task<Boolean> ActiveStateChangedDelegate(object sender, ActiveState e);
        abstract protected void show();
        abstract protected void hide();
        abstract public string Tag();
        abstract public Task<Boolean> RequestClose();
        abstract public Task<Boolean> Load(AdBundle ad, TimeSpan timeout);
        abstract public Boolean IsNeedReload();
        abstract public UIElement GetView();
        abstract public Task<Boolean> GetCompletionTask();
    }
    
    /// <summary>
    /// Links the two sides of an ad: MRAID calls from script go to SDKInterface, and completion
    /// notices go back to JSInterface.
    /// </summary>
    sealed class BidirectionAPIMediator : IDisposable
    {
        /// <summary>
        /// Initial count 1, so it acts as a lock over commandList and over the handling of its head
        /// entry.
        /// </summary>
        private SemaphoreSlim mutex = new SemaphoreSlim(1);
        private IDiagnosticLog Log;
        public ISDKCommandInterface SDKInterface { get; set; }
        public IJSCommandInterface JSInterface { get; set; }
        /// <summary>
        /// FIFO of command name and parameters; index 0 is the command being handled.
        /// </summary>
        private List<KeyValuePair<string, Dictionary<string, string>>> commandList = new  List<KeyValuePair<string, Dictionary<string, string>>>();
        public BidirectionAPIMediator(string ns)
        {
            this.Log = InstanceManager.Environment[ns].GetLogger<BidirectionAPIMediator>();
        }
        
        /// <summary>
        /// Returns once the command is queued; handling is started without awaiting it, so the
        /// caller does not wait for the command to run.
        /// </summary>
        public async Task processMRAIDCommand(string command, Dictionary<string, string> commandParams)
        {
            this.Log.Info($"processMRAIDCommand received: {command} Params:{MiscUtils.DictionaryToJson(commandParams, false).Stringify()}");
            await this.registerCommand(new KeyValuePair<string, Dictionary<string, string>>(command, commandParams));
            this.handleMRAIDCommand();
        }
        
        async private Task registerCommand(KeyValuePair<string, Dictionary<string, string>> commandKV)
        {
            await this.mutex.WaitAsync();
            this.commandList.Add(commandKV);
            this.mutex.Release();
        }
        
        async private Task handleMRAIDCommand()
        {
            await this.mutex.WaitAsync();
            if (this.commandList.Count > 0)
            {
                KeyValuePair<string, Dictionary<string, string>> commandKV = this.commandList[0];
                // Stays true when the factory returns null for an unknown name, so the script
                // still gets a completion notice for it.
                Boolean isNeedNotifyComplete = true;
                try
                {
                    // The current SDKInterface is passed, so after Dispose commands are built with
                    // a null handler.
                    MRAIDCommand mraidCmd = MRAIDCommandFactory.createMRAIDCommand(commandKV.Key, commandKV.Value, this.SDKInterface);
                    if(mraidCmd != null)
                    {
                        isNeedNotifyComplete = mraidCmd.IsNeedNotifyComplete();
                        await mraidCmd.runCommand();
                    }
                }
                catch (AggregateException ae)
                {
                    String errorMsg = null;
                    foreach (var e in ae.InnerExceptions)
                    {
                        errorMsg += e.Message;
                        errorMsg += "\n";
                    }
                    if (this.JSInterface != null)
                        this.Log.Error($"processMRAIDCommand Error: {commandKV.Key} Params:{errorMsg}");
                }
                catch (Exception e)
                {
                    this.Log.Error($"processMRAIDCommand Error: {commandKV.Key} Params:{e.Message}");
                }
                finally
                {
                    if (this.JSInterface != null)
                    {
                        this.Log.Info($"processMRAIDCommand Complete: {commandKV.Key} ");
                        if (isNeedNotifyComplete)
                        {
                            // A failed notice is logged, so the head is still removed and the
                            // semaphore released below.
                            try
                            {
                                await this.JSInterface.notifyCommandComplete(commandKV.Key);
                            }
                            catch (Exception e)
                            {
                                this.Log.Error($"processMRAIDCommand notifyCommandComplete Error: {commandKV.Key} Params:{e.Message}");
                            }
                        }
                    }
                    // The head is removed only after the run and the notice, so while a command is
                    // in progress it stays at index 0 and nothing else is taken.
                    this.commandList.RemoveAt(0);
                    // This chained call is not awaited; it blocks at WaitAsync until the release
                    // below, then takes the next head. Commands are therefore handled strictly one
                    // after another, in arrival order.
                    this.handleMRAIDCommand();
                }
            }
            mutex.Release();
        }
        
        /// <summary>
        /// Only the interfaces are dropped; queued commands then run without an SDK handler and
        /// skip the completion notice.
        /// </summary>
        public void Dispose()
        {
            this.SDKInterface = null;
            this.JSInterface = null;
        }
    }
    
    /// <summary>
    /// Carries which control of the ad view was clicked.
    /// </summary>
    class ClickEvent : EventArgs
    {
        public enum Action
        {
            Close,
            CTA,
            Download,
            Replay,
            Mute,
            UnMute,
            Back,
            None
        }
        public ClickEvent(Action action)
        {
            this.action = action;
        }
        public Action action { get; private set; }
    }
    class OrientationProperties
    {
        /// <summary>
        /// Defaults to AutoRotate, the value used when neither portrait nor landscape is forced.
        /// </summary>
        public OrientationMode forceOrientation { get; set; } = OrientationMode.AutoRotate;
    }
    class ExpandProperties
    {
    }
    class ResizeProperties
    {
    }
    /// <summary>
    /// One MRAID command with its raw string parameters; subclasses implement execute.
    /// </summary>
    abstract class MRAIDCommand
    {
        protected Dictionary<String, String> commandParams;
        public MRAIDCommand(Dictionary<String, String> cmdParams)
        {
            this.commandParams = cmdParams;
        }
        /// <summary>
        /// execute runs on the thread pool, and the task it returns is awaited, so completion and
        /// exceptions reach the mediator.
        /// </summary>
        async public Task runCommand()
        {
            await Task.Run(() => execute());
        }
        /// <summary>
        /// Overrides return false to stop the mediator from sending a completion notice to the
        /// script.
        /// </summary>
        public virtual bool IsNeedNotifyComplete()
        {
            return true;
        }
        abstract protected Task execute();
    }
    
    class MRAIDSetOrientationCommand : MRAIDCommand
    {
        private ISDKCommandInterface commandHandler;
        public MRAIDSetOrientationCommand(Dictionary<String, String> cmdParams, ISDKCommandInterface cmdHandler) : base(cmdParams)
        {
            this.commandHandler = cmdHandler;
        }
        async protected override Task execute()
        {
            // With a null handler the command does nothing and raises no error.
            if (this.commandHandler != null)
            {
                // Both parameters are required; a missing one throws ArgumentException, which the
                // mediator catches and logs before it notifies and moves on.
                if (!this.commandParams.ContainsKey("allowOrientationChange"))
                {
                    throw new ArgumentException("allowOrientationChange param does not exist", "setOrientationProperties");
                }
                if (!this.commandParams.ContainsKey("forceOrientation"))
                {
                    throw new ArgumentException("forceOrientation param does not exist", "setOrientationProperties");
                }
                OrientationProperties orp = new OrientationProperties();
                // Only the exact lowercase string "false" disables changes; "False", "0" or an
                // empty string all count as allowed.
                Boolean allowOrientationChange = (this.commandParams["allowOrientationChange"] == "false") ? false : true;
                // Any unrecognised value falls through to the "none" handling.
                switch (this.commandParams["forceOrientation"])
                {
                    case "portrait":
                        orp.forceOrientation = OrientationMode.Portrait;
                        break;
                    case "landscape":
                        orp.forceOrientation = OrientationMode.Landscape;
                        break;
                    case "none":
                    default:
                        if (allowOrientationChange)
                        {
                            orp.forceOrientation = OrientationMode.AutoRotate;
                        }
                        else
                        {
                            // When changes are not allowed, the orientation is fixed to the view's
                            // current one. For example, a view in Portrait gives Portrait, and any
                            // other orientation gives Landscape. The view is read on the UI thread,
                            // since execute runs on the thread pool.
                            await MiscUtils.ExecuteActionInUIThreadAsync(() =>
                            {
                                Windows.UI.ViewManagement.ApplicationViewOrientation devOri = Windows.UI.ViewManagement.ApplicationView.GetForCurrentView().Orientation;
                                orp.forceOrientation = (devOri == Windows.UI.ViewManagement.ApplicationViewOrientation.Portrait) ? OrientationMode.Portrait : OrientationMode.Landscape;
                            });
                        }
                        break;
                }
                // Each branch leaves orp set, so the SDK always receives a concrete orientation
                // mode.
                await this.commandHandler.setOrientationPropertiesAsync(orp);
            }
        }
    }
}
