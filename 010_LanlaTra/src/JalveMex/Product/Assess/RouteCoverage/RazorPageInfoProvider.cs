/*
 * Discovers Razor Pages in every assembly loaded into the current application domain and turns
 * each one into RazorPageInfo records holding a signature, a relative path and an HTTP verb.
 * GetRazorPageInfo walks the assemblies, and GetRazorPageInfoForAssembly picks compiled page types
 * and reads their Model property. MapRazorPagePropertyToRoutes expands a PageModel into one record
 * per handler method, using IsHandlerMethod and TryParseHandlerMethod to filter methods and derive
 * verbs. GetRazorPageUrl derives the path from Razor compilation attributes, and the injected
 * mapper builds handler signatures. Results are produced lazily, so nothing is scanned until the
 * sequence is enumerated, and each enumeration scans again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NLog;

using DalteNo.Config;
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.Utilities;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Routing.Patterns;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace JalveMex.Product.Assess.RouteCoverage
{
    /// <summary>
    /// Provides Razor page information.
    /// </summary>
    public class RazorPageInfoProvider : IRazorPageInfoProvider
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("RazorPageInfoProvider");

        /// <summary>
        /// Builds the signature for each handler method in MapRazorPagePropertyToRoutes; Model
        /// types deriving directly from Page do not use it and take the type's full name instead.
        /// </summary>
        private readonly IMvcNetCoreRouteMapper _descriptionToRouteMapper;

        /// <summary>
        /// Initializes a new instance of <see cref="RazorPageInfoProvider"/>.
        /// </summary>
        /// <param name="descriptionToRouteMapper">Service used to build Signatures.</param>
        public RazorPageInfoProvider(IMvcNetCoreRouteMapper descriptionToRouteMapper)
        {
            _descriptionToRouteMapper = descriptionToRouteMapper;
        }

        /// <summary>
        /// Gather all the information about Razor Pages
        /// </summary>
        /// <returns>An enumerator of <see cref="RazorPageInfo"/> objects </returns>
        public IEnumerable<RazorPageInfo> GetRazorPageInfo()
        {
            // Get assemblies from current domain
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var assembly in assemblies)
            {
                List<RazorPageInfo> pagesFromAssembly = null;
                // The assembly's results are copied into a list inside the try because C# forbids
                // yield return in a try block that has a catch. Forcing full enumeration here
                // means an exception anywhere in the lazy per-assembly scan is caught, and that
                // assembly contributes nothing rather than a partial set.
                try
                {
                    pagesFromAssembly = new List<RazorPageInfo>(GetRazorPageInfoForAssembly(assembly));
                }
                catch (Exception e)
                {
                    var assemblyName = assembly.GetName();
                    // Names starting with one of the three listed prefixes are logged in full; any
                    // other assembly name goes through Log.Mask before it reaches the log.
                    if (assemblyName.Name != null && (assemblyName.Name.StartsWith("Telrario.", StringComparison.Ordinal) || assemblyName.Name.StartsWith("System.", StringComparison.Ordinal) || assemblyName.Name.StartsWith("Microsoft.", StringComparison.Ordinal)))
                    {
                        Logger.Error(e, "Coverage - Error getting Razor Page Routes from Assembly: " + assemblyName.FullName);
                    }
                    else
                    {
                        Logger.Error(e, $"Coverage - Error getting Razor Page Routes from Assembly: {Log.Mask(assemblyName.Name, "assemblyFullName")}");
                    }
                }

                // Still null only when the catch above ran.
                if (pagesFromAssembly == null)
                {
                    continue;
                }

                foreach (var page in pagesFromAssembly)
                {
                    yield return page;
                }
            }
        }

        /// <summary>
        /// Gather all the information about Razor Pages from a given assembly
        /// </summary>
        /// <param name="assembly">The assembly to gather information from</param>
        /// <returns>List of RazorPageInfo objects</returns>
        private IEnumerable<RazorPageInfo> GetRazorPageInfoForAssembly(Assembly assembly)
        {
            IEnumerable<Type> loadableTypes = null;
            try
            {
                // Currently, any type that has the name "Model" and a property that derives from PageModel will be captured,
                // even classed that derive from a PageModel.  So we want to filter out any assembly that we don't need to look at,
                // based on the footprint of the Assembly.
                if (!RouteCoverageUtils.ShouldAssemblyBeInspected(assembly, "Microsoft.AspNetCore.Mvc.RazorPages"))
                {
                    // yield break, unlike yield return, is allowed inside this try; it ends the
                    // scan when RouteCoverageUtils decides the assembly needs no inspection for
                    // the RazorPages assembly name.
                    yield break;
                }

                // Only this lookup is guarded; a failure leaves loadableTypes null for the check
                // below. Exceptions thrown later in the loop are not caught here and reach the
                // catch in GetRazorPageInfo.
                loadableTypes = LanlaTra.Utilities.AssemblyExtensions.GetLoadableTypes(assembly);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, () => $"Coverage - Error getting Razor Page routes from assembly '{Log.Mask(assembly.FullName, null)}'.");
            }

            if (loadableTypes == null)
            {
                yield break;
            }

            foreach (var type in loadableTypes)
            {
                if (type.IsAbstract)
                {
                    continue;
                }

                // Types that are neither public nor sealed are skipped, so public types and
                // non-public sealed types both continue.
                if (!type.IsPublic && !type.IsSealed)
                {
                    continue; // internal sealed classes might be used in Razor pages. For ex: _Views_Shared_Error_cshtml
                }

                if (!type.InheritsFrom("Microsoft.AspNetCore.Mvc.RazorPages.Page", false))
                {
                    continue;
                }

                // Find a public property on this type that returns a Model
                var properties = type.GetProperties();
                // The break at the end of this loop runs whichever branch matched, so only the
                // first reflected property named Model is ever examined.
                foreach (var property in properties)
                {
                    if (property.Name != "Model")
                    {
                        continue;
                    }

                    // Only the direct base type is compared, so a model deriving from an
                    // intermediate class between it and PageModel matches neither branch and
                    // yields nothing.
                    if (property.PropertyType.BaseType == typeof(PageModel))
                    {
                        foreach (var razorPageInfo in MapRazorPagePropertyToRoutes(property))
                        {
                            yield return razorPageInfo;
                        }
                    }
                    else if (property.PropertyType.BaseType == typeof(Page))
                    {
                        // A Model deriving directly from Page yields a single GET record whose
                        // signature is the model type's full name. The path is not checked here
                        // and may be null, unlike in MapRazorPagePropertyToRoutes.
                        yield return new RazorPageInfo { Signature = property.PropertyType.FullName, RelativePath = GetRazorPageUrl(property.DeclaringType), Verb = "GET" };
                    }

                    break;
                }
            }
        }

        private IEnumerable<RazorPageInfo> MapRazorPagePropertyToRoutes(PropertyInfo pageProperty)
        {
            // Find the url for the Page
            var relativePath = GetRazorPageUrl(pageProperty.DeclaringType);
            // Without a path no record could be located, so the page yields no handlers at all.
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                Logger.Debug(() => "Razor page of type " + (pageProperty.DeclaringType?.FullName ?? "<null>") + " was found to have no source identification. No routes will be discovered for this page as no url can be generated.");
                yield break;
            }

            // Map each handler method from this page as a page signature
            var handlerCandidates = new List<MethodInfo>();
            // DeclaredOnly limits the search to methods declared on the model class itself, so
            // handlers inherited from a base model class are not found.
            var bindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly;
            var methods = pageProperty.PropertyType.GetMethods(bindingFlags);
            for (var i = 0; i < methods.Length; i++)
            {
                var methodInfo = methods[i];
                if (IsHandlerMethod(methodInfo))
                {
                    handlerCandidates.Add(methodInfo);
                }
            }

            // Methods that pass IsHandlerMethod but are not named after the On convention, such as
            // a public helper named Save, are dropped here.
            foreach (var handler in handlerCandidates)
            {
                if (!TryParseHandlerMethod(handler.Name, out var httpMethod))
                {
                    continue;
                }

                var signature = _descriptionToRouteMapper.GetSignatureForHandlerMethod(handler);
                yield return new RazorPageInfo { Signature = signature, RelativePath = relativePath, Verb = httpMethod };
            }
        }

        private bool IsHandlerMethod(MethodInfo methodInfo)
        {
            // Rejects accessors and operators (special names), overrides of object members such as
            // ToString, static, abstract, generic and non-public methods, and methods marked with
            // NonHandlerAttribute.
            if (methodInfo.IsSpecialName ||
                methodInfo.GetBaseDefinition().DeclaringType == typeof(object) ||
                methodInfo.IsStatic ||
                methodInfo.IsAbstract ||
                methodInfo.IsConstructor ||
                methodInfo.IsGenericMethod ||
                !methodInfo.IsPublic ||
                methodInfo.IsDefined(typeof(NonHandlerAttribute)))
            {
                return false;
            }

            return true;
        }

        private static bool TryParseHandlerMethod(string methodName, out string httpMethod)
        {
            const string onPrefix = "On";
            // Requires "On" followed by at least one more character, so a method named exactly
            // "On" is rejected.
            if (!methodName.StartsWith(onPrefix) || methodName.Length <= onPrefix.Length)
            {
                httpMethod = null;
                return false;

            }

            // Now we need to take the string after the On and before Async (if the method name ends with that).
            var startIndex = onPrefix.Length;
            var endIndex = methodName.Length;

            // For "OnGetAsync" the length is 10, so endIndex becomes 5 and only "Get" remains to
            // parse.
            if (methodName.EndsWith("Async", StringComparison.Ordinal))
            {
                endIndex -= "Async".Length;
            }


            // For "OnAsync", endIndex drops to 2 and equals startIndex, so no verb is left and the
            // name is rejected.
            if (startIndex == endIndex)
            {
                httpMethod = null;
                return false;
            }

            // The verb runs from after "On" to the next uppercase letter, which starts a named
            // handler. The scan begins one past startIndex so the verb's own capital is not the
            // stop. "OnPostDelete" stops at 'D' (index 6) giving "Post", then "POST"; "OnGet"
            // scans to endIndex giving "GET".
            var i = startIndex + 1;
            while (i < endIndex && !Char.IsUpper(methodName[i]))
            {
                i++;
            }

            httpMethod = methodName.Substring(startIndex, i - startIndex).ToUpperInvariant();
            return true;
        }

        private string GetRazorPageUrl(Type declaringType)
        {
            // Doing pre-checks, so we avoid the exceptions
            var razorPageAttributes = declaringType?.CustomAttributes;
            // Starts empty, so a null type or one with no attributes falls through both searches
            // and returns null.
            var customAttributeDataList = new List<CustomAttributeData>();
            if (razorPageAttributes != null)
            {
                customAttributeDataList = new List<CustomAttributeData>(razorPageAttributes);
            }

            var checksumValues = new List<string>();
            foreach (var item in customAttributeDataList)
            {
                // Attributes are matched by full type name. The first source is the third
                // constructor argument of RazorSourceChecksumAttribute, which in ASP.NET Core is
                // the Razor source identifier.
                if (item.AttributeType.FullName == "Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute")
                {
                    if (item.ConstructorArguments.Count == 3)
                    {
                        var checksumValue = item.ConstructorArguments[2].Value?.ToString();
                        if (!string.IsNullOrEmpty(checksumValue))
                        {
                            checksumValues.Add(checksumValue);
                        }
                    }
                }
            }

            // Only the first non-empty value is used, even when several checksum attributes are
            // present.
            if (checksumValues.Count > 0)
            {
                return RouteCoverageUtils.ConvertToValidCoverageUri(checksumValues[0], null);
            }

            // Fallback source: a RazorCompiledItemMetadataAttribute whose key argument is
            // "Identifier", taking its value argument.
            var itemIdentifierValues = new List<string>();
            foreach (var item in customAttributeDataList)
            {
                if (item.AttributeType.FullName == "Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute")
                {
                    if (item.ConstructorArguments.Count == 2)
                    {
                        if (item.ConstructorArguments[0].Value?.ToString() == "Identifier")
                        {
                            var itemIdentifierValue = item.ConstructorArguments[1].Value?.ToString();
                            if (!string.IsNullOrEmpty(itemIdentifierValue))
                            {
                                itemIdentifierValues.Add(itemIdentifierValue);
                            }
                        }
                    }
                }
            }

            if (itemIdentifierValues.Count > 0)
            {
                return RouteCoverageUtils.ConvertToValidCoverageUri(itemIdentifierValues[0], null);
            }

            // Null when neither attribute yields a value; MapRazorPagePropertyToRoutes treats this
            // as a page with no discoverable routes.
            return null;
        }
    }
}
