// Stand-in of the drainage platform that loads the module (not the real platform): configuration
// contracts (persistence, validation, auto-configuration, quantities), the configurator tree and forms.
using System.Linq.Expressions;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using Lordetro.Em2s.Application.Entities;
using Lordetro.Em2s.Configuration.Services;

namespace FendaVia.Em2s.Configuration
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurationPersistableAttribute : Attribute
    {
    }

    public interface IEntitySavingContext
    {
    }

    public interface IObjectValidationContext
    {
        void AddError(string message);
    }

    public interface IConfigurationVersionObjectValidationContext
    {
        ReadOnlyEntitySet EntityStore { get; }

        void AddWarning(string message);
    }

    public interface IConfigurationVersionValidationContext
    {
        ReadOnlyEntitySet EntityStore { get; }

        void AddError(string message);

        void AddWarning(string message);
    }

    public interface IConfigurationVersionValidator
    {
        void Validate(IConfigurationVersionValidationContext context);
    }

    public interface IConfigurationVersionAutoConfigurator
    {
        void Configure(FendaVia.Influx.AutoConfigurators.IAutoConfigurationVersionContext context);
    }

    public static class ObjectValidationContextExtensions
    {
        /// <summary>Adds an error for each reference that points at no entity.</summary>
        public static void CheckEntityReferenceIsNotNull(this IObjectValidationContext context, EntityBase entity, params ScalarTimeSeriesReference[] references)
        {
            for (var i = 0; i < references.Length; i++)
            {
                if (references[i]?.Instance == null)
                {
                    context.AddError($"Reference {i + 1} of '{entity.Name}' is not set");
                }
            }
        }
    }

    public static class StandardQuantities
    {
        public const string Flow = "Flow";
        public const string Volume = "Volume";
        public const string Precipitation = "Precipitation";
        public const string Percentage = "Percentage";
    }

    public class StandardQuantity : Quantity
    {
        internal static readonly StandardQuantity[] All = [new(StandardQuantities.Flow, "m3/s"), new(StandardQuantities.Volume, "m3"), new(StandardQuantities.Precipitation, "mm"), new(StandardQuantities.Percentage, "%", 100)];

        private StandardQuantity(string name, string symbol, double factor = 1)
        {
            Name = name;
            DisplayConfiguration = new QuantityDisplayConfiguration { DisplayUnit = new Unit { Symbol = symbol, Factor = factor } };
        }

        internal static StandardQuantity Find(string name) => All.SingleOrDefault(q => q.Name == name);
    }

    public class ConfigurationApplicationModuleSetup
    {
        internal List<IConfigurationVersionValidator> Validators { get; } = [];

        public void RegisterConfigurationVersionValidator<T>() where T : IConfigurationVersionValidator, new() => Validators.Add(new T());
    }
}

namespace FendaVia.Influx.AutoConfigurators
{
    public interface IAutoConfigurationVersionContext
    {
        ReadOnlyEntitySet Entities { get; }

        StandardQuantity GetQuantity(string quantityName);

        void AddEntity(EntityBase entity);
    }
}

namespace FendaVia.Influx.Configuration
{
    public class LocalizableString
    {
        private readonly Func<string> resource;

        private LocalizableString(Func<string> resource) => this.resource = resource;

        public static LocalizableString FromResource(Func<string> resource) => new(resource);

        public override string ToString() => resource();
    }
}

namespace Lordetro.Em2s.Application.Entities
{
    public class ScalarTimeSeriesReference
    {
        public FendaVia.Em2s.TimeSeries.ScalarTimeSeries Instance { get; set; }
    }
}

namespace Lordetro.Em2s.Configuration.Services
{
    public enum AllFieldsBehavior
    {
        AllExceptFieldsUsingLocalizableAttribute
    }

    public interface IFormMetadataBuilder
    {
        void Configure(IFormMetadataService service);
    }

    public interface IFormMetadataService
    {
        FormMetadata<T> ForType<T>(AllFieldsBehavior behavior);
    }

    public abstract class FormMetadata
    {
        public Type Type { get; protected init; }

        public List<string> Shown { get; } = [];

        public List<string> ReadOnly { get; } = [];

        public List<string> Hidden { get; } = [];
    }

    public class FormMetadata<T> : FormMetadata
    {
        public FormMetadata() => Type = typeof(T);

        public FormMetadata<T> Show<TField>(Expression<Func<T, TField>> field) => Add(Shown, field);

        public FormMetadata<T> ShowReadOnly<TField>(Expression<Func<T, TField>> field) => Add(ReadOnly, field);

        public FormMetadata<T> Hide<TField>(Expression<Func<T, TField>> field) => Add(Hidden, field);

        private FormMetadata<T> Add<TField>(List<string> fields, Expression<Func<T, TField>> field)
        {
            fields.Add(((MemberExpression)field.Body).Member.Name);
            return this;
        }
    }

    public class FormMetadataService : IFormMetadataService
    {
        public List<FormMetadata> Forms { get; } = [];

        public FormMetadata<T> ForType<T>(AllFieldsBehavior behavior)
        {
            var form = new FormMetadata<T>();
            Forms.Add(form);
            return form;
        }
    }

    public interface IConfigurationTreeServiceBuilder
    {
        void Configure(IConfigurationTreeService service);
    }

    public interface IConfigurationTreeService
    {
        ConfigurationTree.ConfigurationNode GetSystemNode();

        void AddNode(ConfigurationTree.ConfigurationNode node, Guid parentId);
    }

    public class ConfigurationTreeService : IConfigurationTreeService
    {
        private readonly ConfigurationTree.ConfigurationNode systemNode = new() { Name = "System" };

        public List<(ConfigurationTree.ConfigurationNode Node, ConfigurationTree.ConfigurationNode Parent)> Nodes { get; } = [];

        public ConfigurationTree.ConfigurationNode GetSystemNode() => systemNode;

        public void AddNode(ConfigurationTree.ConfigurationNode node, Guid parentId)
        {
            var parent = parentId == systemNode.Id ? systemNode : Nodes.Single(n => n.Node.Id == parentId).Node;
            Nodes.Add((node, parent));
        }
    }
}

namespace Lordetro.Em2s.Configuration.Services.ConfigurationTree
{
    public class ConfigurationNode
    {
        public Guid Id { get; } = Guid.NewGuid();

        public string Name { get; set; }

        public FendaVia.Influx.Configuration.LocalizableString DisplayName { get; set; }

        public bool ShowInAdvancedSection { get; set; }

        public Type EntityType { get; set; }

        public bool AllowEntityCreation { get; set; } = true;

        public bool AllowEntityDeletion { get; set; } = true;
    }

    public class NodeContainerNode : ConfigurationNode
    {
        public static ConfigurationNodeBuilder Create() => new(new NodeContainerNode());
    }

    public class EntityContainerNode : ConfigurationNode
    {
        public static ConfigurationNodeBuilder Create<T>() => new(new EntityContainerNode { EntityType = typeof(T) });
    }

    public class ConfigurationNodeBuilder(ConfigurationNode node)
    {
        public ConfigurationNodeBuilder WithShowInAdvancedSection()
        {
            node.ShowInAdvancedSection = true;
            return this;
        }

        public ConfigurationNodeBuilder WithDisplayName(FendaVia.Influx.Configuration.LocalizableString displayName)
        {
            node.DisplayName = displayName;
            return this;
        }

        public ConfigurationNodeBuilder WithName(string name)
        {
            node.Name = name;
            return this;
        }

        public ConfigurationNodeBuilder AllowEntityCreation(bool allow)
        {
            node.AllowEntityCreation = allow;
            return this;
        }

        public ConfigurationNodeBuilder AllowEntityDeletion(bool allow)
        {
            node.AllowEntityDeletion = allow;
            return this;
        }

        public ConfigurationNode Build() => node;
    }
}
