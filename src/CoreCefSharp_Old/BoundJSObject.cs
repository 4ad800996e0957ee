/*
 * Object that can be bound into a page: SendMessage passes a string to any SendMessageEvent
 * subscribers, and Status is a settable number.
 */
using System;

namespace quameVik.CoreCefSharp
{
    public class BoundJSObject
    {
        public event Action<string> SendMessageEvent;
        public int Status { get; set; }
        public void SendMessage(string message)
        {
            if (SendMessageEvent != null) SendMessageEvent(message);
        }
    }
}
