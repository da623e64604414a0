/*
 * Console example that takes the configurator URL as its first argument and forces the
 * configuration from it. It prints the resulting setting twice, once read back by key and once
 * through its property, then builds an Autofac container from ObroViaModule and resolves
 * MessageSaveEvent.
 */
using System;
using Autofac;
using ObroVia;
using ObroVia.Events;
using ObroVia.Services;
using ObroVia.Tools.Configuration;

/// <summary>
/// Exemple du README : configuration forcée depuis le configurateur (argument : son URL), puis
/// le module Autofac.
/// </summary>
class Example
{
    static void Main(string[] args)
    {
        Const.URLWSConfigurator = args[0];
        ConfigurationService.Instance.GetConfigurationForce();
        Console.WriteLine("ConfirmationMessage (Example.exe.config) : " + SauvegardeConfigurationManager.Instance.GetValue("ConfirmationMessage"));
        Console.WriteLine("MessageConfirmation : " + SauvegardeConfigurationManager.Instance.MessageConfirmation);

        var builder = new ContainerBuilder();
        builder.RegisterModule<ObroViaModule>();
        using (var container = builder.Build())
        {
            Console.WriteLine("Résolu : " + container.Resolve<MessageSaveEvent>().GetType().FullName);
        }
    }
}
