using torneTec.HostCoreServer;
using torneTec.HostCoreServer.PluginIOFunctionLibrary;

namespace torneTec.HostCoreServer.IOFunctionLibrary.SmartHilWheelspeedOut.Migration
{
    /// <summary>
    /// The WheelSpeedMigrator class
    /// </summary>
    public class WheelSpeedMigrator : Migrator<ICoreSerializeNode>
    {
        /// <summary>
        /// Method to get the migrate ID of the given ICoreSerializeNode.
        /// </summary>
        /// <param name="item">given ICoreSerializeNode</param>
        /// <returns>migrate ID.</returns>
        protected override string GetItemMigrateId(ICoreSerializeNode item)
        {
            // Every node gets the same id, regardless of item. This ties all stored versions to
            // one migration chain.
            return "TypeAWheelspeedOut";
        }

        /// <summary>
        /// Method to get the version of the given ICoreSerializeNode.
        /// </summary>
        /// <param name="item">given ICoreSerializeNode</param>
        /// <returns>version of item.</returns>
        protected override int GetItemVersion(ICoreSerializeNode item)
        {
            int version = 0;
            switch (SerializationHelper.GetInternalVersion(item))
            {
                case "1.0.0.0":
                    version = 1;
                    break;
                case "1.0.1.0":
                    version = 5;
                    break;
                case "1.1.0.1":
                    version = 10;
                    break;
                case "1.1.0.2":
                    version = 11;
                    break;
                // Any unknown or absent version string yields 0, which is older than every known
                // version.
                default:
                    break;
            }
            return version;
        }
    }
}
