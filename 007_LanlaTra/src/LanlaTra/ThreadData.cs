#nullable enable

namespace LanlaTra
{
   using LanlaTra.Model.Http;
   using LanlaTra.Product.Assess;
   using LanlaTra.Product.Protect.Rules;

   using System.Runtime.CompilerServices;

   public class ThreadData : IThreadData
   {
      /// <summary>
      /// NOTE:: MUST NEVER BE CALLED ON RESPONSE BACKGROUND THREAD! LOW LEVEL CODE ONLY
      /// </summary>
      public bool ShouldThreadBeAnalyzed { get; set; }
      public required LanlaTra.Model.Http.RequestData Request { get; set; }
      public required LanlaTra.Model.Http.RequestActivity RequestActivity { get; set; }
      public required LanlaTra.Model.Http.ResponseState ResponseState { get; set; }
      public required LanlaTra.Product.Assess.IAssessContext AssessContext { get; set; }
      public required LanlaTra.Product.Protect.Rules.IProtectContext ProtectContext { get; set; }
   }

   public class DummyThreadData : IThreadData
   {
      /// <summary>
      /// Shared across all users because the instance has no state.
      /// </summary>
      public static readonly IThreadData Instance = new DummyThreadData();

      public bool ShouldThreadBeAnalyzed
      {
         get
         {
            return false;
         }

         // Assignments are ignored, so the flag always reads false.
         set
         {
         }
      }

      public RequestData? Request
      {
         get
         {
            return null;
         }

         set
         {
         }
      }

      public RequestActivity? RequestActivity
      {
         get
         {
            return null;
         }

         set
         {
         }
      }

      public ResponseState? ResponseState
      {
         get
         {
            return null;
         }

         set
         {
         }
      }

      public IAssessContext? AssessContext
      {
         get
         {
            // Returning null makes dataflow callbacks for assessment rules exit early for this
            // thread.
            return null;
         }

         set
         {
         }
      }

      public IProtectContext? ProtectContext
      {
         get
         {
            return null;
         }

         set
         {
         }
      }
   }
}
