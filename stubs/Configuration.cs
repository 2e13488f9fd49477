// A stand-in of the EM2S platform: configuration attributes, entity references and the validation contract.
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Reflection;
using FendaVia.Em2s.Metadata;

namespace FendaVia.Em2s.Configuration;

/// <summary>
/// Names a class or a setting with the text of a resource.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
public sealed class LocalizableDisplayNameAttribute : Attribute
{
    private readonly Type resourceType;
    private readonly string resourceName;

    public LocalizableDisplayNameAttribute(Type resourceType, string resourceName)
    {
        this.resourceType = resourceType;
        this.resourceName = resourceName;
    }

    /// <summary>
    /// Gets the resource's text; resource classes are internal, so their static property is read through reflection.
    /// </summary>
    public string DisplayName =>
        (string)resourceType.GetProperty(resourceName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);
}

/// <summary>
/// Marks a setting that is kept with the configuration.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ConfigurationPersistableAttribute : Attribute
{
}

/// <summary>
/// A reference from one configured entity to another.
/// </summary>
public class EntityReference<T>
    where T : class
{
    public T Instance { get; set; }
}

/// <summary>
/// The configured entities of a configuration version.
/// </summary>
public sealed class EntityStore
{
    private readonly List<object> entities = new List<object>();

    public void Add(object entity) => entities.Add(entity);

    public IEnumerable<T> GetAll<T>() => entities.OfType<T>();
}

public enum ObjectValidationErrorType
{
    PropertyError,
    StructuralError
}

public sealed class ObjectValidationError
{
    public ObjectValidationError(ObjectValidationErrorType type, string message)
    {
        Type = type;
        Message = message;
    }

    public ObjectValidationErrorType Type { get; }

    public string Message { get; }
}

/// <summary>
/// Collects the errors and warnings of an object's validation.
/// </summary>
public interface IObjectValidationContext
{
    ModelMetadata ModelMetadata { get; }

    void AddError(ObjectValidationError error);

    void AddPropertyError<TProperty>(Expression<Func<TProperty>> property, string format, params object[] args);

    void AddPropertyWarning<TProperty>(Expression<Func<TProperty>> property, string format, params object[] args);
}

/// <summary>
/// Validates an object within a configuration version, whose other entities it can look at.
/// </summary>
public interface IConfigurationVersionObjectValidationContext : IObjectValidationContext
{
    EntityStore EntityStore { get; }
}

/// <summary>
/// The platform's validation context: it collects the errors and warnings that it is given (the platform would also
/// show each property's message by that property).
/// </summary>
public sealed class ObjectValidationContext : IConfigurationVersionObjectValidationContext
{
    public ObjectValidationContext(EntityStore entityStore)
    {
        EntityStore = entityStore;
    }

    public EntityStore EntityStore { get; }

    public ModelMetadata ModelMetadata { get; } = new ModelMetadata();

    public List<ObjectValidationError> Errors { get; } = new List<ObjectValidationError>();

    public List<string> Warnings { get; } = new List<string>();

    public void AddError(ObjectValidationError error) => Errors.Add(error);

    public void AddPropertyError<TProperty>(Expression<Func<TProperty>> property, string format, params object[] args) =>
        AddError(new ObjectValidationError(ObjectValidationErrorType.PropertyError, StringHelper.FormatCurrentCulture(format, args)));

    public void AddPropertyWarning<TProperty>(Expression<Func<TProperty>> property, string format, params object[] args) =>
        Warnings.Add(StringHelper.FormatCurrentCulture(format, args));
}

public static class ObjectValidationContextExtensions
{
    /// <summary>
    /// Runs the data annotations ([Required], [Range], ...) of an object's properties, each failure an error.
    /// </summary>
    public static void ValidateProperties(this IObjectValidationContext context, object instance)
    {
        var results = new List<ValidationResult>();
        Validator.TryValidateObject(instance, new ValidationContext(instance), results, true);
        foreach (var result in results)
        {
            context.AddError(new ObjectValidationError(ObjectValidationErrorType.PropertyError, result.ErrorMessage));
        }
    }
}
