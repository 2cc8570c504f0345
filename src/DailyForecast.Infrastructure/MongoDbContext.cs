/*
 * Opens a MongoDB database from the given options and, once per process, registers how dates,
 * Guids and the forecast component hierarchy are written to BSON. The class maps must exist before
 * the driver first serializes those types, so a context must be constructed before any repository
 * reads or writes components.
 */
using DailyForecast.Application;
using DailyForecast.Domain;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;

namespace DailyForecast.Infrastructure;

public sealed class MongoDbContext
{
    /// <summary>
    /// Starts at 0 and is flipped to 1 atomically by the first setup call.
    /// </summary>
    private static int _configured;

    public MongoDbContext(MongoDbOptions options)
    {
        ConfigureSerialization();

        var client = new MongoClient(options.ConnectionString);
        Database = client.GetDatabase(options.DatabaseName);
    }

    public IMongoDatabase Database { get; }

    private static void ConfigureSerialization()
    {
        // Exchange returns the previous value, so only the first caller sees 0 and runs the
        // registration.
        if (Interlocked.Exchange(ref _configured, 1) == 1)
        {
            return;
        }

        BsonSerializer.RegisterSerializer(new DateOnlySerializer());
        BsonSerializer.RegisterSerializer(new MongoDB.Bson.Serialization.Serializers.GuidSerializer(GuidRepresentation.Standard));

        if (!BsonClassMap.IsClassMapRegistered(typeof(ForecastComponent)))
        {
            BsonClassMap.RegisterClassMap<ForecastComponent>(map =>
            {
                map.AutoMap();
                // Marking the base as root makes the driver store the discriminator chain, so each
                // subclass below is saved with both the base name and its own name and can be read
                // back through the base type.
                map.SetIsRootClass(true);
                map.SetDiscriminator(nameof(ForecastComponent));
            });
        }

        Register<RevenueStreamComponent>();
        Register<ExpenseStreamComponent>();
        Register<StaffCostComponent>();
        Register<LoanComponent>();
        Register<AssetPurchaseComponent>();
        Register<FundingComponent>();
        Register<TaxLiabilityComponent>();
        Register<OneOffEventComponent>();
    }

    private static void Register<T>()
        where T : ForecastComponent
    {
        // Skipping known types keeps RegisterClassMap from throwing on a duplicate registration.
        if (BsonClassMap.IsClassMapRegistered(typeof(T)))
        {
            return;
        }

        BsonClassMap.RegisterClassMap<T>(map =>
        {
            map.AutoMap();
            map.SetDiscriminator(typeof(T).Name);
        });
    }

    private sealed class DateOnlySerializer : MongoDB.Bson.Serialization.Serializers.StructSerializerBase<DateOnly>
    {
        public override void Serialize(
            BsonSerializationContext context,
            BsonSerializationArgs args,
            DateOnly value)
        {
            // A date is stored as midnight UTC on that day, and reading it back converts that
            // instant to the same DateOnly.
            var dateTime = value.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
            context.Writer.WriteDateTime(BsonUtils.ToMillisecondsSinceEpoch(dateTime));
        }

        public override DateOnly Deserialize(
            BsonDeserializationContext context,
            BsonDeserializationArgs args)
        {
            var milliseconds = context.Reader.ReadDateTime();
            var dateTime = BsonUtils.ToDateTimeFromMillisecondsSinceEpoch(milliseconds);
            return DateOnly.FromDateTime(dateTime);
        }
    }
}
