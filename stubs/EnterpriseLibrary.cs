// Stand-in for Enterprise Library 2.0 and its ObjectBuilder, which no registry serves:
// only the types and members that HttpDownloader and its host (the example, the tests) call, written from those callers.
using System;
using Microsoft.Practices.ObjectBuilder;

namespace Microsoft.Practices.EnterpriseLibrary.Common.Configuration
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ConfigurationElementTypeAttribute : Attribute
    {
        /// <summary>
        /// The type is dropped here, unlike Enterprise Library, which keeps it as
        /// ConfigurationType.
        /// </summary>
        public ConfigurationElementTypeAttribute(Type configurationType)
        {
        }
    }

    public interface IConfigurationSource
    {
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Common.Configuration.ObjectBuilder
{
    [AttributeUsage(AttributeTargets.Class)]
    public class AssemblerAttribute : Attribute
    {
        public AssemblerAttribute(Type assemblerType)
        {
            AssemblerType = assemblerType;
        }

        public Type AssemblerType { get; private set; }
    }

    public interface IAssembler<TObject, TConfiguration>
    {
        TObject Assemble(IBuilderContext context, TConfiguration objectConfiguration,
            IConfigurationSource configurationSource, ConfigurationReflectionCache reflectionCache);
    }

    public class ConfigurationReflectionCache
    {
    }
}

namespace Microsoft.Practices.ObjectBuilder
{
    public interface IBuilderContext
    {
    }
}
