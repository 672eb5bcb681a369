using System;

namespace Plugins.Socket
{
    public class BrowserMessageContainer
    {
        private DateTime _createdAt;

        public BrowserMessage BrowserMessage
        {
            get;
            set;
        }

        public bool IsValid
        {
            get
            {
                return DateTime.Now - this._createdAt < TimeSpan.FromMinutes(10);
            }
        }

        public BrowserMessageContainer(BrowserMessage browserMessage)
        {
            this.BrowserMessage = browserMessage;
            this._createdAt = DateTime.Now;
        }
    }
}
