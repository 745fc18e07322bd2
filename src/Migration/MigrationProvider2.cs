/*
 * Holds two migration steps for TypeAWheelspeedOut. The first runs LondonBaseMigrator, which
 * changes the item in place, and then stamps the version. The second changes no content and only
 * calls Finish to record its version step.
 */
using torneTec.HostCoreServer.PluginIOFunctionLibrary;

namespace torneTec.HostCoreServer.IOFunctionLibrary.SmartHilWheelspeedOut.Migration
{
    /// <summary>Support for London Migrations.</summary>
    [MigrationProvider("TypeAWheelspeedOut", 5, 10)]
    public class LondonSupportMigrationProvider : MigrationProviderBase<ICoreSerializeNode>
    {
        /// <summary>Constructor.</summary>
        /// <param name="migrator">Responsible for migrating elements.</param>
        public LondonSupportMigrationProvider(Migrator<ICoreSerializeNode> migrator)
            : base(migrator)
        {
        }

        /// <inheritdoc/>
        public override ICoreSerializeNode MigrateItem(ICoreSerializeNode item)
        {
            // The block's internal name limits which requirement IDs get the channel name, and the
            // signal name sets which Sig and Ref port IDs are rewritten.
            LondonBaseMigrator helper = new LondonBaseMigrator(item.GetInternalBlockName(), BaseStrings.SignalName);
            // The return value is not kept, because LondonBaseMigrator.MigrateItem changes and
            // returns the same item it is given.
            helper.MigrateItem(item);

            return item.Finish("1.0.1.0", "1.1.0.1", "1.1", "Wheelspeed Out");
        }
    }

    /// <summary>Migrate from 1.1.0.1 to 1.1.0.2.</summary>
    [MigrationProvider("TypeAWheelspeedOut", 10, 11)]
    public class LondonRemoveMigrationProvider : MigrationProviderBase<ICoreSerializeNode>
    {
        /// <summary>Constructor.</summary>
        /// <param name="migrator">Responsible for migrating elements.</param>
        public LondonRemoveMigrationProvider(Migrator<ICoreSerializeNode> migrator)
            : base(migrator)
        {
        }

        /// <inheritdoc/>
        public override ICoreSerializeNode MigrateItem(ICoreSerializeNode item)
        {
            return item.Finish("1.1.0.1", "1.1.0.2", "1.1", "Wheelspeed Out");
        }
    }
}
