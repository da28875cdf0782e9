/*
 * Defines two data holders for the adapter. DeviceRequest carries a device's product and vendor
 * ids with a home folder path. ActivationRequest adds the player, activation file and folder,
 * storage root, protocol and target file path. Both are filled once by their constructors and have
 * only private setters, so their values cannot be changed from outside after construction.
 */
namespace AudibleWin32Adapter {
    public class DeviceRequest {
        public int productId { get; private set; }
        public int vendorId { get; private set; }
        public string audibleHomeFolder { get; private set; }

        public DeviceRequest(int productId, int vendorId, string audibleHomeFolder)
        {
                this.productId = productId;
                this.vendorId = vendorId;
                this.audibleHomeFolder = audibleHomeFolder;
        }
    }

    public class ActivationRequest
    {
        public string playerId { get; private set; }
        public string activationFile { get; private set; }
        public string activationFolder { get; private set; }
        public string storageRoot { get; private set; }
        public string protocol { get; private set; }
        public string targetFilePath { get; private set; }
        public int productId { get; private set; }
        public int vendorId { get; private set; }

        /// <summary>
        /// Stores each argument exactly as given with no validation, so null or empty strings and
        /// zero ids pass through unchanged.
        /// </summary>
        public ActivationRequest(
            string playerId,
            string activationFile,
            string activationFolder,
            string storageRoot,
            string protocol,
            string targetFilePath,
            int productId,
            int vendorId)
        {
            this.playerId = playerId;
            this.activationFile = activationFile;
            this.activationFolder = activationFolder;
            this.storageRoot = storageRoot;
            this.protocol = protocol;
            this.targetFilePath = targetFilePath;
            this.productId = productId;
            this.vendorId = vendorId;

        }
    }
}
