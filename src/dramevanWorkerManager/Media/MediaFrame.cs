using Interop.Core;

namespace dramevanWorkerManager.Media
{
    /// <summary>
    /// One frame handed to MediaSource.eOnFrameHandler subscribers, made from the engine's frame.
    /// </summary>
    public class MediaFrame
    {
        public MediaFrame(BaseInterface payload)
        {
            Payload = payload;
        }

        public BaseInterface Payload { get; private set; }
    }
}
