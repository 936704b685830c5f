namespace HCINT350SLib.Datasource
{
    /// <summary>
    /// Handler type for DataRecieved; it takes the received bytes.
    /// </summary>
    public delegate void DataReceived(byte[] data);

    public interface IDataSource
    {
        DataReceived DataRecieved { get; set; }

        void Write(byte[] data);

        /// <summary>
        /// IDataSource does not extend IDisposable, so it declares Dispose itself.
        /// </summary>
        void Dispose();
    }
}
