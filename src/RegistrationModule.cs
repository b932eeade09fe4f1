/*
 * Autofac module registering KeyLoader and DefaultCacheStore as container-wide singletons, the
 * store resolved only through ICacheStore.
 */
using Autofac;
using Autofac.Builder;

class RegistrationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<KeyLoader>().SingleInstance();
        builder.RegisterType<DefaultCacheStore>().As<ICacheStore>().SingleInstance();
    }
}
