using System.Threading.Tasks;

namespace DraleRel.adplay
{
    internal sealed partial class AdViewContainer
    {
        // MRAID features the container does not offer (its "supports" are all false and the
        // placement is an interstitial): each request is refused.
        public Task<bool> playHTML5VideoAsync(string selector) => Task.FromResult(false);
        public Task<bool> expandAsync(ExpandProperties properties) => Task.FromResult(false);
        public Task<bool> resizeAsync(ResizeProperties properties) => Task.FromResult(false);
        public Task<bool> storePictureAsync(string url) => Task.FromResult(false);
        public Task<bool> createCalendarEventAsync() => Task.FromResult(false);
    }
}
