using Windows.UI.Xaml;

namespace DraleRel.adplay
{
    /// <summary>
    /// Class <c>AdContext</c> contains in one place all the necessary context 
    /// that is needed by various components of the Ad playing framework to do their job
    /// </summary>
    class AdContext
    {
        /// <summary>
        /// Created once per context and bound to the same namespace.
        /// </summary>
        public BidirectionAPIMediator APIMediator { get; }

        public AdConfig2 AdConfig { get; set; }

        public UIElement PublisherView { get; set; }

        public string Namespace { get; }

        /// <summary>
        /// The namespace selects the environment used for logging and the mediator.
        /// </summary>
        public AdContext(string ns)
        {
            this.Namespace = ns;

           this.APIMediator = new BidirectionAPIMediator(ns);
        }
    }
}
