// A stand-in of the EM2S platform: the metadata of configured models.
using System.Linq.Expressions;

namespace FendaVia.Em2s.Metadata;

public sealed class ModelMetadata
{
    /// <summary>
    /// Gets the display name of a model's property.
    /// </summary>
    public string GetDisplayName<TModel, TProperty>(Expression<Func<TModel, TProperty>> property) =>
        AttributeHelper.GetDisplayName(AttributeHelper.GetMember(property));
}
