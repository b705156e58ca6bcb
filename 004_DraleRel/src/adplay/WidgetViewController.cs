/*
 * Builds an overlay page of corner buttons (close, privacy with a "PRIVACY" label, call-to-action
 * and mute) that sits over an ad, and switches their visibility and tap state between video, end
 * card and MRAID modes. The constructor builds the page once and leaves it collapsed. Load reads
 * the close and CTA timings from the ad's request JSON. The owner then picks a mode and, during
 * video, feeds playback progress to UpdateVideoProgress, which reveals CTA and close as thresholds
 * pass. Button state changes record a logical enabled flag in buttonTapEnabled, and the tap
 * handlers check that flag before calling the SDK interface.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Data.Json;
using Windows.Foundation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Media.Imaging;
using DraleRel.utils;

namespace DraleRel.adplay
{
    internal class WidgetViewController : AdViewController
    {
        /// <summary>
        /// Only VideoMode lets UpdateVideoProgress and RootGridTapped act; the other two modes make
        /// them do nothing.
        /// </summary>
        enum Mode
        {
            VideoMode,
            EndcardMode,
            MraidMode
        }

        public static String WidgetViewControllerTag = "WidgetViewController";
        /// <summary>
        /// Progress thresholds for showing close, compared in UpdateVideoProgress against whatever
        /// progress value the caller passes; the incentivized one is used when the ad config is
        /// incentivized.
        /// </summary>
        private double showClose;
        private double showCloseIncentivized;
        private bool ctaEnabled;
        /// <summary>
        /// CTA enable and show thresholds, on the same scale as the progress value; Load guarantees
        /// the show delay is never later than the enable delay.
        /// </summary>
        private double ctaEnabledDelay;
        private double ctaShowDelay;
        private bool ctaDisplayOntouch;
        /// <summary>
        /// Opacity for a button that is visible but logically disabled.
        /// </summary>
        private static double disabledOpacity = 0.5;
        private bool m_muted;

        /// <summary>
        /// Field initializers run when the instance is created, so these images already exist when
        /// createView places them into buttons and the Muted setter.
        /// </summary>
        private BitmapImage im_close = MiscUtils.LoadImageFromBase64(Resources.vg_close);
        private BitmapImage im_cta = MiscUtils.LoadImageFromBase64(Resources.CtaIcon);
        private BitmapImage im_mute_off = MiscUtils.LoadImageFromBase64(Resources.vg_mute_off);
        private BitmapImage im_mute_on = MiscUtils.LoadImageFromBase64(Resources.vg_mute_on);
        private BitmapImage im_privacy = MiscUtils.LoadImageFromBase64(Resources.vg_privacy);

        private Image vg_close;
        private Button closeBtn;
        private Image vg_cta;
        private Button ctaBtn;
        private Image vg_mute;
        private Button muteBtn;
        private Grid privacyText;
        private Image vg_privacy;
        private Button privacyBtn;
        private StackPanel vg_privacy_group;
        /// <summary>
        /// Logical enabled flag per element, kept apart from IsTapEnabled, which follows
        /// visibility; an element missing from the map counts as disabled everywhere it is read.
        /// </summary>
        private Dictionary<FrameworkElement, bool> buttonTapEnabled = new Dictionary<FrameworkElement, bool>();
        private Grid rootGrid;
        private Page page;
        private IDiagnosticLog Log;
        private Mode mode;
        private bool incentivized;
        /// <summary>
        /// MRAID close and privacy wishes are stored so the delayed applyMraidButtonStates can
        /// reapply the latest values.
        /// </summary>
        private bool mraidShowClose = true;
        private bool mraidShowPrivacy = false;

        public WidgetViewController(AdContext adContext)
            : base(adContext)
        {
            // createView runs before Log is assigned, so nothing it calls may log.
            this.createView();
            Log = InstanceManager.Environment[adContext.Namespace].GetLogger<WidgetViewController>();
        }

        private void constructPage()
        {
            // All controls share one grid cell and are placed in its corners by alignment;
            // children added later draw above earlier ones.
            rootGrid = new Grid
            {
                Name = "rootGrid",
            };
            // 44-unit buttons frame 32-unit icons, leaving a larger tap target than the visible
            // icon.
            int controlSize = 44;
            int iconSize = 32;

            // Close starts invisible and untappable; UpdateVideoProgress or the MRAID states
            // reveal it.
            closeBtn = new Button //close button
            {
                Name = "vg_close",
                HorizontalAlignment = HorizontalAlignment.Left,
                Height = controlSize,
                VerticalAlignment = VerticalAlignment.Top,
                Width = controlSize,
                MinWidth = controlSize,
                Margin = new Thickness(5, 5, 0, 0),
                IsTapEnabled = false,
                Opacity = 0,
                TabIndex = 2
            };
            vg_close = new Image
            {
                Source = im_close,
                Width = iconSize,
                Height = iconSize
            };
            setButtonImage(closeBtn, vg_close);
            rootGrid.Children.Add(closeBtn);


            // The group stacks the label above the privacy button (label at index 0, button at 1);
            // the mode methods reorder it.
            vg_privacy_group = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Orientation = Orientation.Vertical
            };

            // Alpha 127 out of 255 gives a roughly half-transparent black backing. A Grid is not a
            // Control, so only IsTapEnabled governs its taps.
            privacyText = new Grid
            {
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(127, 0, 0, 0)),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Name = "privacyText",
                Opacity = 0
            };
            privacyText.Children.Add(new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Text = "PRIVACY",
                VerticalAlignment = VerticalAlignment.Stretch,
                Foreground = new SolidColorBrush(Windows.UI.Colors.White),
                Margin = new Thickness { Left = 5, Top = 0, Right = 5, Bottom = 0 }
            });
            vg_privacy_group.Children.Add(privacyText);

            // Unlike close and CTA, the privacy button keeps the default full opacity and tap
            // state at start.
            privacyBtn = new Button //privacy button
            {
                Name = "vg_privacy",
                HorizontalAlignment = HorizontalAlignment.Right,
                Height = controlSize,
                VerticalAlignment = VerticalAlignment.Top,
                Width = controlSize,
                MinWidth = controlSize,
                Margin = new Thickness(0, 5, 5, 0),
                TabIndex = 1
            };
            vg_privacy = new Image
            {
                Source = im_privacy,
                Width = iconSize,
                Height = iconSize
            };
            setButtonImage(privacyBtn, vg_privacy);
            vg_privacy_group.Children.Add(privacyBtn);

            rootGrid.Children.Add(vg_privacy_group);

            // CTA starts hidden and is revealed by progress timing or by a tap on the root grid.
            ctaBtn = new Button //cta button
            {
                Name = "vg_cta",
                HorizontalAlignment = HorizontalAlignment.Left,
                Height = controlSize,
                VerticalAlignment = VerticalAlignment.Bottom,
                Width = controlSize,
                MinWidth = controlSize,
                Margin = new Thickness(5, 0, 0, 5),
                IsTapEnabled = false,
                TabIndex = 3,
                Opacity = 0
            };
            vg_cta = new Image
            {
                Source = im_cta,
                Width = iconSize,
                Height = iconSize
            };
            setButtonImage(ctaBtn, vg_cta);
            rootGrid.Children.Add(ctaBtn);

            // No image source is set here; the Muted setter in createView assigns the icon.
            muteBtn = new Button //mute button
            {
                Name = "vg_mute",
                HorizontalAlignment = HorizontalAlignment.Right,
                Height = controlSize,
                Width = controlSize,
                MinWidth = controlSize,
                VerticalAlignment = VerticalAlignment.Bottom,
                TabIndex = 4,
                Margin = new Thickness(0, 0, 5, 5),
            };
            vg_mute = new Image
            {
                Width = iconSize,
                Height = iconSize
            };
            setButtonImage(muteBtn, vg_mute);
            rootGrid.Children.Add(muteBtn);
        }

        /// <summary>
        /// Gives each button its own transparent, borderless style with padding 1 and makes the
        /// image its content.
        /// </summary>
        private void setButtonImage(Button btn, Image img)
        {
            Style btnStyle = new Style(typeof(Button));
            btnStyle.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Windows.UI.Colors.Transparent)));
            btnStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, "0"));
            btnStyle.Setters.Add(new Setter(Control.PaddingProperty, "1"));
            btn.Style = btnStyle;
            btn.Content = img;
        }

        /// <summary>
        /// Controls must exist before the page takes the grid and before handlers are attached.
        /// </summary>
        private void createView()
        {
            page = new Page();
            // The z-index only takes effect if the page is placed in a Canvas.
            Canvas.SetZIndex(page, 3);
            constructPage();
            page.Content = rootGrid;
            // muteBtn starts at opacity 1 with no map entry, so this call takes the "visible but
            // not enabled" branch. It animates from 1 to 1 and records mute as enabled.
            showMute();
            closeBtn.Click += vg_close_Tapped;
            privacyText.Tapped += privacyText_Tapped;
            privacyBtn.Click += vg_privacy_Tapped;
            ctaBtn.Click += vg_cta_Tapped;
            muteBtn.Click += vg_mute_Tapped;
            incentivized = getAdContext().AdConfig.Incentivized;
            // Assigning the property rather than the field also picks the matching mute icon.
            Muted = !getAdContext().AdConfig.SoundEnabled;
            // The page stays collapsed until a mode method or show makes it visible.
            hide();
        }

        public async override Task<bool> Load(AdBundle ad, TimeSpan timeout)
        {
            // Without an ad every threshold is zero, so close qualifies at any non-negative
            // progress and CTA stays off.
            if (ad == null)
            {
                showClose = 0;
                showCloseIncentivized = 0;
                ctaEnabled = false;
                ctaEnabledDelay = 0;
                ctaShowDelay = 0;
                ctaDisplayOntouch = false;
            }
            else
            {
                JsonObject jo = JsonValue.Parse(ad.RequestAd).GetObject();

                // Missing keys leave a threshold of 0.
                MiscUtils.TryGetNamedValue(jo, "showClose", out showClose, 0);
                MiscUtils.TryGetNamedValue(jo, "showCloseIncentivized", out showCloseIncentivized, 0);

                JsonObject cta_overlay;
                if (MiscUtils.TryGetNamedValue(jo, "cta_overlay", out cta_overlay, null))
                {
                    //cta_overlay - default disabled
                    MiscUtils.TryGetNamedValue(cta_overlay, "enabled", out ctaEnabled, false);
                    double time_enabled;
                    // NaN marks a missing timing so the reconciliation below can tell absent from
                    // zero.
                    MiscUtils.TryGetNamedValue(cta_overlay, "time_enabled", out time_enabled, double.NaN);
                    double time_show;
                    MiscUtils.TryGetNamedValue(cta_overlay, "time_show", out time_show, double.NaN);
                    MiscUtils.TryGetNamedValue(cta_overlay, "show_onclick", out ctaDisplayOntouch, false);
                    // If one timing is missing it copies the other; if show is later than enable,
                    // show is clamped to enable. Example: enabled 5, show 8 gives both 5; enabled
                    // 10, show 3 shows the button half-faded from 3 and enables it at 10. If both
                    // are missing, both stay NaN, every comparison with progress is false, and the
                    // CTA never appears.
                    if (double.IsNaN(time_enabled))
                    {
                        if (!double.IsNaN(time_show))
                            time_enabled = time_show;
                    }
                    else if (double.IsNaN(time_show))
                    {
                        time_show = time_enabled;
                    }
                    else if (time_show > time_enabled)
                    {
                        time_show = time_enabled;
                    }

                    ctaEnabledDelay = time_enabled;
                    ctaShowDelay = time_show;
                }

                //local video check.If the adplan is preloaded , there is no need to check the callToAction url
                String url_value = ad.PartsReady.ContainsKey("video") ? ad.PartsReady["video"] : null;
                // A video is treated as streamed only when its ready path parses as an http or
                // https URI; any other scheme counts as local.
                bool isVideoStreamed = false;
                if (url_value != null)
                {
                    Uri video_uri = new Uri(url_value);
                    isVideoStreamed = video_uri.Scheme == "http" || video_uri.Scheme == "https";
                }

                String callToActionUrl = null;
                String callToActionDest = null;
                MiscUtils.TryGetNamedValue(jo, "callToActionUrl", out callToActionUrl, null);
                MiscUtils.TryGetNamedValue(jo, "callToActionDest", out callToActionDest, null);
                // CTA is turned off only for a streamed video whose two CTA URLs are both invalid;
                // a local video keeps the flag from cta_overlay.
                if (ctaEnabled && isVideoStreamed && !MiscUtils.isValidUrl(callToActionUrl)
                    && !MiscUtils.isValidUrl(callToActionDest))
                {
                    ctaEnabled = false;
                }
            }
            return true;
        }

        /// <summary>
        /// Hides CTA, mute and label at once, moves close to the right and the privacy group to the
        /// left with the button above the label. Close and privacy are left as they were until the
        /// delayed apply.
        /// </summary>
        public void setMraidMode()
        {
            Log.Info("setMraidMode showClose: {0}, showPrivacy: {1}", mraidShowClose, mraidShowPrivacy);
            mode = Mode.MraidMode;
            page.Visibility = Visibility.Visible;
            ChangeButtonStateNoAnimation(ctaBtn, false, false);
            ChangeButtonStateNoAnimation(muteBtn, false, false);
            ChangeButtonStateNoAnimation(privacyText, false, false);

            closeBtn.HorizontalAlignment = HorizontalAlignment.Right;
            vg_privacy_group.HorizontalAlignment = HorizontalAlignment.Left;
            vg_privacy_group.Children.Remove(privacyBtn);
            // The button is removed before insertion because an element can't sit in the
            // collection twice.
            vg_privacy_group.Children.Insert(0, privacyBtn);

            // After one second, applyMraidButtonStates runs on the UI thread with whatever
            // ChangeCloseButtonStatus and ChangePrivacyButtonStatus stored in the meantime.
            Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(1));
                await MiscUtils.ExecuteActionInUIThreadAsync(applyMraidButtonStates);
            });
        }

        /// <summary>
        /// Mute and privacy become fully usable, CTA and label are hidden. Close is only faded to 0
        /// without touching its map entry; the zero opacity is what lets UpdateVideoProgress reveal
        /// it again.
        /// </summary>
        public void setVideoMode()
        {
            mode = Mode.VideoMode;
            page.Visibility = Visibility.Visible;
            ChangeButtonStateNoAnimation(muteBtn, true, true);
            ChangeButtonStateNoAnimation(ctaBtn, false, false);
            ChangeButtonStateNoAnimation(privacyText, false, false);
            ChangeButtonStateNoAnimation(privacyBtn, true, true);
            closeBtn.Opacity = 0;
            closeBtn.HorizontalAlignment = HorizontalAlignment.Left;
            vg_privacy_group.HorizontalAlignment = HorizontalAlignment.Right;
            vg_privacy_group.Children.Remove(privacyBtn);
            // Index 1 puts the button back under the label, reversing the MRAID order.
            vg_privacy_group.Children.Insert(1, privacyBtn);
        }

        /// <summary>
        /// Collapses the page and clears every control's enabled flag and tap state without
        /// animation.
        /// </summary>
        public void setEndCardMode()
        {
            mode = Mode.EndcardMode;
            page.Visibility = Visibility.Collapsed;
            ChangeButtonStateNoAnimation(muteBtn, false, false);
            ChangeButtonStateNoAnimation(ctaBtn, false, false);
            ChangeButtonStateNoAnimation(closeBtn, false, false);
            ChangeButtonStateNoAnimation(privacyBtn, false, false);
            ChangeButtonStateNoAnimation(privacyText, false, false);
        }

        protected override void show()
        {
            page.Visibility = Visibility.Visible;
        }

        protected override void hide()
        {
            page.Visibility = Visibility.Collapsed;
        }

        protected override bool activeView()
        {
            // Page-level IsTapEnabled gates tap events for the whole overlay.
            page.IsTapEnabled = true;
            return true;
        }

        protected override bool deactiveView()
        {
            page.IsTapEnabled = false;
            return true;
        }

        public override UIElement GetView()
        {
            return page;
        }

        public override String Tag()
        {
            return WidgetViewControllerTag;
        }

        public override bool IsNeedReload()
        {
            return false;
        }

        /// <summary>
        /// Returns null, so callers can't await a completion from this controller.
        /// </summary>
        public override Task<bool> GetCompletionTask()
        {
            return null;
        }

        public void RootGridTapped()
        {
            // Only a timed-out CTA configured with show_onclick, in video mode, appears on a tap;
            // the non-short-circuit & gives the same result as && for these bools.
            if ((mode == Mode.VideoMode) && ctaEnabled & ctaDisplayOntouch)
            {
                showCTA();
            }
        }

        /// <summary>
        /// Stores the flag for the delayed MRAID apply and applies it now, with enabled and visible
        /// set together.
        /// </summary>
        public void ChangePrivacyButtonStatus(bool show)
        {
            mraidShowPrivacy = show;
            ChangeButtonStateNoAnimation(privacyBtn, show, show);
        }

        /// <summary>
        /// Same pattern as the privacy status: stored for the delayed apply and applied
        /// immediately.
        /// </summary>
        public void ChangeCloseButtonStatus(bool show)
        {
            mraidShowClose = show;
            ChangeButtonStateNoAnimation(closeBtn, show, show);
        }

        private void showCTA()
        {
            ChangeButtonState(ctaBtn, true, true);
        }

        private void hidePrivacy()
        {
            // Passing animated false makes the fade jump straight to its end opacity.
            ChangeButtonState(privacyBtn, false, false, false);
        }

        private void showMute()
        {
            ChangeButtonState(muteBtn, true, true);
        }

        private void hidePrivacyText()
        {
            ChangeButtonState(privacyText, false, false);
        }

        private void showPrivacyText()
        {
            ChangeButtonState(privacyText, true, true);
        }

        /// <summary>
        /// The setter only swaps the icon; SDK notification of mute changes happens in
        /// vg_mute_Tapped.
        /// </summary>
        public bool Muted
        {
            get
            {
                return m_muted;
            }
            set
            {
                m_muted = value;
                if (m_muted)
                    vg_mute.Source = im_mute_on;
                else
                    vg_mute.Source = im_mute_off;
            }
        }

        /// <summary>
        /// Reports the logical flag, which is false until close has been enabled through one of the
        /// state methods.
        /// </summary>
        public bool isCloseEnabled()
        {
            return buttonTapEnabled.ContainsKey(closeBtn) && buttonTapEnabled[closeBtn];
        }

        void vg_mute_Tapped(object sender, RoutedEventArgs e)
        {
            // The state is toggled first, so the reported action matches the new state.
            Muted = !Muted;
            if (Muted)
            {
                getSdkInterface().actionAsync(ClickEvent.Action.Mute);
                getSdkInterface().tpatAsync("mute");
            }
            else
            {
                getSdkInterface().actionAsync(ClickEvent.Action.UnMute);
                getSdkInterface().tpatAsync("unmute");
            }
        }

        /// <summary>
        /// Opacity maps visible and enabled to 1, visible and disabled to 0.5, hidden to 0. Tap and
        /// IsEnabled follow visibility only, so a visible disabled button still raises taps and its
        /// handler rejects them through the map.
        /// </summary>
        private void ChangeButtonStateNoAnimation(FrameworkElement target, bool enabled, bool visible)
        {
            if (!buttonTapEnabled.ContainsKey(target))
            {
                buttonTapEnabled.Add(target, enabled);
            }
            else
            {
                buttonTapEnabled[target] = enabled;
            }
            double to = 0;
            if (visible)
            {
                if (enabled)
                {
                    to = 1;
                }
                else
                {
                    to = disabledOpacity;
                }
            }
            else
            {
                to = 0;
            }
            target.Opacity = to;
            target.IsTapEnabled = visible;
            if (target is Control)
            {
                (target as Control).IsEnabled = visible;
            }
        }

        /// <summary>
        /// Fades between states over 300 ms. wasVisible comes from opacity, so an element mid-fade
        /// counts as visible.
        /// </summary>
        private void ChangeButtonState(FrameworkElement target, bool enabled, bool visible, bool animated = true)
        {
            bool wasEnabled = buttonTapEnabled.ContainsKey(target) && buttonTapEnabled[target];
            bool wasVisible = target.Opacity > 0;
            // The flag is recorded before the no-change return, so the enabled state is stored
            // even when nothing visual changes.
            if (!buttonTapEnabled.ContainsKey(target))
            {
                buttonTapEnabled.Add(target, enabled);
            }
            else
            {
                buttonTapEnabled[target] = enabled;
            }
            if ((wasEnabled == enabled) && (wasVisible == visible))
            {
                return;
            }
            DoubleAnimation animation = new DoubleAnimation { Duration = new Duration(TimeSpan.FromMilliseconds(300)) };
            Storyboard.SetTargetProperty(animation, "Opacity");
            // Example: CTA at opacity 0 asked for disabled and visible fades from 0 to 0.5 and
            // becomes tappable.
            if (!wasVisible && visible)
            {
                animation.From = 0;
                animation.To = enabled ? 1 : disabledOpacity;
                target.IsTapEnabled = true;
            }
            else if (wasVisible && !visible)
            {
                animation.From = target.Opacity;
                animation.To = 0;
                target.IsTapEnabled = false;
            }
            else if ((wasVisible && !wasEnabled) && enabled)
            {
                animation.From = target.Opacity;
                animation.To = 1;
            }
            else if ((wasVisible && wasEnabled) && !enabled)
            {
                animation.From = target.Opacity;
                animation.To = disabledOpacity;
            }
            else
            {
                // Reached when the element was hidden and stays hidden; only the map entry
                // changed.
                return;
            }
            // IsEnabled mirrors IsTapEnabled, which the enable/disable branches leave unchanged.
            if (target is Control)
            {
                (target as Control).IsEnabled = target.IsTapEnabled;
            }
            if (!animated)
            {
                target.Opacity = (double)animation.To;
                return;
            }
            // The storyboard is started and not kept; a later call simply starts another one on
            // the same property.
            Storyboard.SetTarget(animation, target);
            Storyboard storyboard = new Storyboard();
            storyboard.Children.Add(animation);
            storyboard.Begin();
        }

        void vg_cta_Tapped(object sender, RoutedEventArgs e)
        {
            // Acts only when CTA is logically enabled; it reports the CTA action and then asks the
            // SDK to close with true.
            if (buttonTapEnabled.ContainsKey(ctaBtn) && buttonTapEnabled[ctaBtn])
            {
                getSdkInterface().actionAsync(ClickEvent.Action.CTA);
                getSdkInterface().closeAsync(true);
            }
        }

        /// <summary>
        /// Works in two steps. While the label is hidden, a tap fades it in and sets its flag at
        /// once. A tap while that flag is set opens privacy and hides the label. During a fade-out
        /// the flag is already false and opacity is above 0, so a tap does nothing.
        /// </summary>
        void vg_privacy_Tapped(object sender, RoutedEventArgs e)
        {
            if (buttonTapEnabled.ContainsKey(privacyText) && buttonTapEnabled[privacyText])
            {
                getSdkInterface().openPrivacyAsync(null);
                hidePrivacyText();
            }
            else if (privacyText.Opacity == 0)
            {
                showPrivacyText();
            }
        }

        /// <summary>
        /// Tapping the label itself opens privacy directly, under the same flag check.
        /// </summary>
        void privacyText_Tapped(object sender, Windows.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            if (buttonTapEnabled.ContainsKey(privacyText) && buttonTapEnabled[privacyText])
            {
                getSdkInterface().openPrivacyAsync(null);
                hidePrivacyText();
            }
        }

        void vg_close_Tapped(object sender, RoutedEventArgs e)
        {
            // A close that is visible but not logically enabled ignores taps.
            if (buttonTapEnabled.ContainsKey(closeBtn) && buttonTapEnabled[closeBtn])
            {
                getSdkInterface().RequestCloseWithAction(ClickEvent.Action.Close);
            }

        }

        public void UpdateVideoProgress(double progress)
        {
            if (mode != Mode.VideoMode)
                return;
            // The CTA state is recomputed on every update while timed. Example: enable 10, show 3,
            // progress 4 gives visible-disabled; progress 10 enables it.
            if (ctaEnabled && !ctaDisplayOntouch)
            {
                ChangeButtonState(ctaBtn, ctaEnabledDelay <= progress, ctaShowDelay <= progress);
            }
            // Close is revealed only while fully transparent, so once shown later updates leave it
            // alone. Example: showClose 5 reveals it at the first progress of 5 or more.
            if (closeBtn.Opacity == 0)
            {
                if (progress >= (incentivized ? showCloseIncentivized : showClose))
                {
                    ChangeButtonState(closeBtn, true, true);
                }
            }
        }

        /// <summary>
        /// Always agrees to close.
        /// </summary>
        public async override Task<bool> RequestClose()
        {
            return true;
        }

        private void applyMraidButtonStates()
        {
            // Reapplies the stored MRAID flags without animation once both buttons exist.
            if ((closeBtn != null) && (privacyBtn != null))
            {
                ChangeButtonStateNoAnimation(closeBtn, mraidShowClose, mraidShowClose);
                ChangeButtonStateNoAnimation(privacyBtn, mraidShowPrivacy, mraidShowPrivacy);
            }
        }
    }
}
