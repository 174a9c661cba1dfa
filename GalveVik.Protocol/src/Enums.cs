namespace GalveVik.Protocol
{
    /// <summary>
    /// Message kind carried in the frame payload after the 24-byte header.
    /// Stable on-the-wire enumeration; never renumber existing entries.
    /// </summary>
    public enum FrameType : byte
    {
        /// <summary>Full-screen keyframe (encoder-specific format).</summary>
        Keyframe = 0x00,
        /// <summary>Delta frame against the last keyframe (encoder-specific format).</summary>
        Delta    = 0x01,
        /// <summary>Clipboard text payload (UTF-8).</summary>
        ClipboardText = 0x02,
        /// <summary>Host has ended the session (clean disconnect signal).</summary>
        SessionEnded  = 0x03,
        /// <summary>H.264 IDR access unit.</summary>
        H264Keyframe = 0x04,
        /// <summary>H.264 non-IDR access unit.</summary>
        H264Delta    = 0x05,
        /// <summary>
        /// These values are out of numeric order in the source, but the values themselves are the
        /// wire contract.
        /// </summary>
        FileUploadAck = 0x08,
        PrintJob = 0x07,
        FileFromServer = 0x06,
        ClientPreferences = 0x09,
        AcceptedPreferences = 0x0A,
        /// <summary>
        /// No entry uses values above 0x10, so a byte outside that range is not a known type.
        /// </summary>
        ProbeFiller = 0x0B,
        /// <summary>Host → Viewer: a file to be opened on the viewer's machine.</summary>
        OpenFileOnClient = 0x0C,
        /// <summary>Host → Viewer: the target application was minimized or restored on the host.</summary>
        TargetMinimized = 0x0D,
        HostFileOpenRequested = 0x0E,
        HostFolderSelectRequested = 0x0F,
        ClipboardRich = 0x10,
    }

    /// <summary>
    /// Mouse button identifier carried in <see cref="InputType.MouseButton"/>.
    /// </summary>
    public enum MouseButton : byte
    {
        Left   = 1,
        Right  = 2,
        Middle = 3,
        X1     = 4,
        X2     = 5,
    }

    /// <summary>
    /// Input-event subtype carried in the first two bytes of an input payload.
    /// </summary>
    public enum InputType : ushort
    {
        /// <summary>Text input.</summary>
        Text = 0x0001,
        /// <summary>Mouse motion.</summary>
        MouseMove = 0x0002,
        /// <summary>Mouse button down/up.</summary>
        MouseButton = 0x0003,
        /// <summary>Mouse wheel.</summary>
        MouseWheel = 0x0004,
        /// <summary>End the session (Viewer → Host).</summary>
        SessionTerminate = 0x0005,
        /// <summary>Keyboard event.</summary>
        Key = 0x0006,
        FileTransferStart = 0x0007,
        FileTransferChunk = 0x0008,
        FileTransferEnd = 0x0009,
        ClientPreferences = 0x000A,
        /// <summary>Clipboard text (Viewer → Host).</summary>
        ClipboardText = 0x000B,
        /// <summary>Viewer → Host: local files the user picked to open with the remote app.</summary>
        OpenFiles = 0x000C,
        HostFileOpenCancel = 0x000D,
        HostFolderSelectFill = 0x000E,
        ClipboardRich = 0x000F,
    }
}
