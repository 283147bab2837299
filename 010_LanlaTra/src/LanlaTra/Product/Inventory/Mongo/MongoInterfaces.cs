using System.Collections.Generic;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Product.Inventory.Mongo
{
    /// <summary>
    /// Reads a MongoDB client object of the application by reflection.
    /// </summary>
    public interface IMongoClientReflector
    {
        IMongoClientWrapper Reflect(object mongoClient);
    }

    /// <summary>
    /// A MongoDB client seen through reflection.
    /// </summary>
    public interface IMongoClientWrapper
    {
        IMongoClientSettingsWrapper Settings { get; }
    }

    /// <summary>
    /// The settings of a MongoDB client: the servers it connects to.
    /// </summary>
    public interface IMongoClientSettingsWrapper
    {
        IEnumerable<IMongoServerAddressWrapper> Servers { get; }
    }

    /// <summary>
    /// One server address of a MongoDB client.
    /// </summary>
    public interface IMongoServerAddressWrapper
    {
        string Host { get; }

        string Port { get; }
    }

    /// <summary>
    /// Builds the inventory components for the servers a MongoDB client uses.
    /// </summary>
    public interface IMongoDbComponentBuilder
    {
        IEnumerable<ApplicationInventoryComponent> Build(object mongoClient);
    }
}
