using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Media.Imaging;

namespace TelvoVan
{
    /// <summary>
    /// The half of InterstitialUserControl that the XAML compiler generates from InterstitialUserControl.xaml
    /// (base class, named fields, InitializeComponent, which also hooks the Tapped handlers it declares), and the
    /// two constructors InterstitialAd uses.
    /// </summary>
    internal sealed partial class InterstitialUserControl : UserControl
    {
        internal Storyboard ShowUserControl;
        internal Grid OuterGrid;
        internal Image AdImage;
        internal Grid InnerGrid;
        internal Viewbox CloseButton;

        public InterstitialUserControl(string imageUrl) : this(new BitmapImage(new Uri(imageUrl)))
        {
        }

        public InterstitialUserControl(BitmapImage image)
        {
            InitializeComponent();
            AdImage.Source = image;
            Loaded += InterstitialUserControl_Loaded;
            KeyDown += InterstitialUserControl_KeyDown;
            Window.Current.SizeChanged += Current_SizeChanged;
        }

        private void InitializeComponent()
        {
            Application.LoadComponent(this, new Uri("ms-appx:///TelvoVan/InterstitialUserControl.xaml"));
        }
    }
}
