using HCINT350SLib.Messages;

namespace HCINT350SLib
{
    /// <summary>
    /// OnChange carries only the message type; OnExchange carries the exchange data.
    /// </summary>
    public delegate void OnChange(HcMessageType type);

    public delegate void OnExchange(ExchangeData data);
}
