using System;

namespace RemoteViewer.Protocol { 
    /// <summary>
    /// Represents the color mode used in the MJPEG stream.
    /// </summary>
    public enum ColorMode {
        /// <summary>
        /// Only one channel, with Byte depth (=256 levels).
        /// </summary>
        GrayScale8Bit = 1,
        /// <summary>
        /// Color mode, Red-Green-Blue channels with 5, 6 and 5 bits depth.
        /// </summary>
        RGB565 = 2,
        /// <summary>
        /// Color mode, Red-Green-Blue channels with Byte depth (256 levels each).
        /// </summary>
        RGB888 = 3,
        /// <summary>
        /// Individual frames in the stream are JPEG rasters.
        /// </summary>
        JPEG = 4
    }

    /// <summary>
    /// Error enumeration for the HMIRemoteViewer.Protocol.
    /// </summary>
    public enum ProtocolError {
        /// <summary>
        /// Server stopped answering for given duration.
        /// </summary>
        Timeout,
        /// <summary>
        /// HMIRemoteViewer.Protocol error, detault behaviour is to close connection.
        /// </summary>
        InternalError,
        /// <summary>
        /// Error received from the server.
        /// </summary>
        RemoteError,

        /// <summary>
        /// Server cannot handle more clients.
        /// </summary>
        MaximumConnectionsExceeded,
        /// <summary>
        /// HMIRemoteViewer.Protocol cannot connect to the server, can be because ICT40 server is also connected or
        /// because the server responds with a wrong format.
        /// </summary>
        AirPlusConnected,
        /// <summary>
        /// Source could not be connected.
        /// </summary>
        ConnectionError,
        /// <summary>
        /// Server responds with a wrong format or wrong connection ID.
        /// </summary>
        ProtocolError,
        /// <summary>
        /// Server doesn't support the requested Protocol version.
        /// </summary>
        InvalidProtocolVersionNumber,
        /// <summary>
        /// The video source has available version updates which need to be performed.
        /// </summary>
        NewVersionAvailable,
        /// <summary>
        /// The username and/or password are incorrect.
        /// </summary>
        IncorrectCredentials,
        /// <summary>
        /// The user doesn't have the necessary rights to access the source.
        /// </summary>
        InsufficientRights,
        /// <summary>
        /// Server stopped sending MJPEG data during a streaming operation.
        /// </summary>
        StreamReadTimeOut,
        /// <summary>
        /// Existing connection to the source closed because of a user command.
        /// </summary>
        DisabledByUser,
        /// <summary>
        /// There is no internet connection, so cannot get the login token
        /// </summary>
        NoInternetConnection
    };

    /// <summary>
    /// Define a set of callback methods to handle various events from the HMIRemoteViewer.Protocol.
    /// </summary>
    public interface IProtocolListener {
        /// <summary>
        /// Called when the HMIRemoteViewer.Protocol successfully connects.
        /// </summary>
        void OnConnect ();

        /// <summary>
        /// Called for every MJPEG frame received.
        /// </summary>
        /// <param name="frameData">Frame data.</param>
        void OnFrame (byte[] frameData);

        /// <summary>
        /// Called when an HMIRemoteViewer.Protocol error occurs.
        /// </summary>
        /// <param name="error">Error enum.</param>
        /// <param name="willThreadTerminate">If set to <c>true</c> will thread terminate.</param>
        void OnError (ProtocolError error, bool willThreadTerminate);

        /// <summary>
        /// Called when the HMIRemoteViewer.Protocol received the command to get authentication.
        /// </summary>
        void OnLoginRequired ();

    }
}
