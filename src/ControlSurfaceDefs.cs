using System;

namespace Zalbevan {
    /// <summary>
    /// Constants shared by the control surface connection
    /// </summary>
    public static class ControlSurfaceDefs {
        /// <summary>
        /// Size in bytes of the buffer that each read from the control surface fills
        /// </summary>
        public const Int32 BUFFER_SIZE = 4096;
    }
}
