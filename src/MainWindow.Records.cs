/*
 * Defines the records MainWindow uses for chat bubbles and for server connection, heartbeat,
 * consent, relay and command data. The ChatEntry factories set the sender label, time text,
 * background and alignment, so local messages sit right on light blue and technician messages sit
 * left on white.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace IxnoLix.Soforthilfe;

public partial class MainWindow : Window
{
    private sealed partial record ChatEntry
    {
        private string ok = Sender;
        private string ol = Text;
        private string om = Time;
        private Brush oo = Background;
        private HorizontalAlignment op = Alignment;

        public string Sender { get => ok; init => ok = value; }
        public string Text { get => ol; init => ol = value; }
        public string Time { get => om; init => om = value; }
        public Brush Background { get => oo; init => oo = value; }
        public HorizontalAlignment Alignment { get => op; init => op = value; }

        /// <summary>
        /// The time is taken when the entry is created, formatted as 24-hour "HH:mm", for example
        /// 14:05.
        /// </summary>
        public static ChatEntry Local(string text) => new("Ich", text, DateTime.Now.ToString("HH:mm"),
            new SolidColorBrush(Color.FromRgb(218, 243, 252)), HorizontalAlignment.Right);

        /// <summary>
        /// sentAt is converted to the machine's local zone before formatting, so 12:05 +00:00 shows
        /// as 14:05 on a +02:00 machine.
        /// </summary>
        public static ChatEntry Remote(string text, DateTimeOffset sentAt) => new("Techniker", text,
            sentAt.ToLocalTime().ToString("HH:mm"), Brushes.White, HorizontalAlignment.Left);
    }

    private sealed record ConnectionResponse(
        string Token,
        string RequestId,
        int FrameIntervalMs,
        int CommandPollIntervalMs,
        int FrameMaxWidth,
        int FrameMaxHeight,
        int JpegQuality,
        int FrameHeartbeatMs,
        bool DocumentationEnabled,
        string RelayUrl,
        string RelayTicket,
        IReadOnlyList<string> TechnicianNames
    );

    private sealed record HeartbeatResponse(
        bool Active,
        bool DocumentationEnabled,
        string DocumentationConsentStatus,
        string DocumentationRequestedAt,
        IReadOnlyList<string> TechnicianNames
    );

    private sealed record DocumentationConsentResponse(bool DocumentationEnabled, string DocumentationConsentStatus);

    private sealed record RelayMessage(string Type, bool PeerOnline);

    private sealed record CommandEnvelope(IReadOnlyList<RemoteCommand> Commands);

    private sealed partial record RemoteCommand
    {
        private readonly CommandPayload pu;
        public string Type { get; init; }
        public CommandPayload Payload => pu;
        /// <summary>
        /// Payload is stored in pu; the constructor's parameter names let System.Text.Json bind it.
        /// </summary>
        public RemoteCommand(string Type, CommandPayload Payload)
        {
            this.Type = Type;
            pu = Payload;
        }
    }

    private sealed record ApiError(string? Error);

    /// <summary>
    /// One record for the fields of every command type; a command fills only its own fields and
    /// the rest keep their defaults.
    /// </summary>
    private sealed record CommandPayload(
        double X,
        double Y,
        string? Action,
        string? Button,
        int Delta,
        int Key,
        bool Down,
        string? Text,
        DateTimeOffset SentAt,
        string? Selection,
        string? RequestId,
        int Monitor,
        bool Reset,
        int Width,
        int Height,
        string? Id,
        string? Name,
        long Size);

    /// <summary>
    /// Same field order as the Win32 RECT.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WindowBounds
    {
        public int Left, Top, Right, Bottom;
    }

    /// <summary>
    /// The Win32 INPUT structure for a mouse event: the nested MOUSEINPUT ends with a pointer-sized
    /// field, so it starts at offset 8 and the whole structure is 40 bytes on x64 (28 on x86).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInputEvent
    {
        public uint Type;
        public MouseInput Mouse;

        [StructLayout(LayoutKind.Sequential)]
        public struct MouseInput
        {
            public int X;
            public int Y;
            public uint MouseData;
            public uint Flags;
            public uint Time;
            public nuint ExtraInfo;
        }
    }
}
