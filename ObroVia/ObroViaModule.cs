/*
 * Autofac module that, when loaded into a container builder, registers MessageSaveEvent both as
 * itself and as every interface it implements.
 */
using Autofac;
using ObroVia.Events;

namespace ObroVia
{
    public class ObroViaModule : Module
    {
        #region Protected Methods

        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            builder.RegisterType<MessageSaveEvent>().AsImplementedInterfaces().AsSelf();
        }

        #endregion Protected Methods
    }
}
