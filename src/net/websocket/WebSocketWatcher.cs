/*
 * Callbacks for a WebSocket connection's open, text message, error and close events.
 */
using System;

namespace lorverel.net.websocket
{

    public interface WebSocketWatcher
    {

        void OnOpen();

        void OnMessage(String msg);

        void OnError(Exception exception);

        void OnClose();

    }
}
