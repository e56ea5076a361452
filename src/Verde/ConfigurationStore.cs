/*
 * Configurators named by a document's Configurator setting: one builds the descriptor from the
 * Name and DirectoryName settings, the other hands the store and context to a new Application.
 */
using Cytera.Mesa.ConfigurationStore;
using Cytera.Mesa.Context;
using Cytera.Verde.Application;

namespace Cytera.Verde.ConfigurationStore
{
	public class ApplicationDescriptorConfigurator : IConfigurator
	{
		public object Configure(RichConfigurationStore store, Context ctx)
		{
			return new ApplicationDescriptor(store.Name, store.GetValue("DirectoryName"));
		}
	}

	public class ApplicationConfigurator : IConfigurator
	{
		public object Configure(RichConfigurationStore store, Context ctx)
		{
			return new Cytera.Verde.Application.Application(store, ctx);
		}
	}
}
