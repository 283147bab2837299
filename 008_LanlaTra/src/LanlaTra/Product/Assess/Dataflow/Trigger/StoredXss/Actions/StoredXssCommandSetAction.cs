/*
 * Runs a wrapped dataflow action, then passes a DbCommand target's SQL text and runtime type to
 * the stored-XSS manager.
 */
using System.Data.Common ;
using LanlaTra.Instrumentation ;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Actions ;

public class StoredXssCommandSetAction : IDataflowAction
{
  private readonly IDataflowAction _action ;

  private readonly IStoredXssManager _manager ;

  public StoredXssCommandSetAction ( IDataflowAction action ,
                                     IStoredXssManager  manager )
  {
    _action  = action ;
    _manager = manager ;
  }

  public void Execute ( ref DataflowContext context )
  {
    // Runs first, so CommandText is read after the wrapped action; a non-DbCommand target or null
    // text skips the report.
    _action.Execute( ref context ) ;

    if ( context.ThisObject is not DbCommand dbCommand )
      return ;

    var commandText = dbCommand.CommandText ;

    if ( commandText is null )
      return ;

    _manager.OnCommandSet( commandText: commandText , commandObjectType: dbCommand.GetType() ) ;
  }
}
