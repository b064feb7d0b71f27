/*
 * Stand-in for the on-screen preview renderer's vertex buffer. The renderer is not part of this
 * library; this keeps what the library sets on it so the program runs without a screen.
 */
namespace ZenriVel.PixelEditor.Core
{
    public class PreviewVertexBuffer
    {
        public bool BuffersCreated { get; private set; }

        public bool TransparencyEnabled { get; set; }

        public void CreateBuffers()
        {
            BuffersCreated = true;
        }
    }
}
