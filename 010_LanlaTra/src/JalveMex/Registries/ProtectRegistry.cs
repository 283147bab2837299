/*
 * Autofac module for the Protect feature. It registers the task event controller as a sensor
 * plugin, plus the probe analysis queue and the structured data parser, all three as shared
 * singletons.
 */
using Autofac;
using DalteNo.Autofac.Conventions;
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.Probes;
using LanlaTra.Product.Protect.StructuredDataParsing;
using JalveMex.Product.Protect;
using ProtectTaskEventController = JalveMex.Product.Protect.ProtectTaskEventController;

namespace JalveMex.Registries
{
  public class ProtectRegistry : Module
  {
    protected override void Load(ContainerBuilder builder)
    {
      builder.RegisterType<ProtectTaskEventController>().As<ISensorPlugin>().SingleInstance();
      builder.RegisterType<ProbeAnalysisQueue>().As<IProbeAnalysisQueue>().SingleInstance();
      builder.RegisterType<StructuredDataInputParser>().As<IStructuredDataInputParser>().SingleInstance();
      // No lifetime is set, so each resolve builds a new hook builder.
      builder.RegisterType<NetCoreProtectHookBuilder>().As<IProtectHookBuilder>();
    }
  }
}
