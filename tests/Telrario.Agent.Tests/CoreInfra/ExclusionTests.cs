using System.Collections.Generic;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using LanlaTra.Product.Shared.Exclusions;
using Xunit;

namespace Telrario.Agent.Tests.CoreInfra
{
    /// <summary>
    /// The exclusion rules that ExclusionManager applies to the settings the server sends.
    /// </summary>
    public class ExclusionTests
    {
        private static ExclusionManager Initialized(AppExclusionSettings settings)
        {
            var manager = new ExclusionManager();
            manager.Initialize(settings);
            return manager;
        }

        [Fact]
        public void Url_exclusions_match_by_mode_rule_and_strategy()
        {
            var manager = Initialized(new AppExclusionSettings
            {
                UrlExclusions = new List<UrlExclusion>
                {
                    new UrlExclusion
                    {
                        Name = "admin", Modes = new List<string> { "assess" }, AssessmentRules = new List<string> { "sql-injection" },
                        Urls = new List<string> { "[unclosed", "/admin/.*" }, MatchStrategy = UrlMatchingStrategy.ONLY
                    },
                    new UrlExclusion { Name = "everything", Modes = new List<string> { "defend" }, MatchStrategy = UrlMatchingStrategy.ALL },
                    new UrlExclusion { Name = "no-modes", Urls = new List<string> { "/home" }, MatchStrategy = UrlMatchingStrategy.ONLY }
                }
            });

            // The pattern that does not compile is skipped; the other one matches regardless of case.
            Assert.True(manager.IsDisabledByUrl(ExclusionMode.Assess, "sql-injection", "/ADMIN/users", out var name));
            Assert.Equal("admin", name);
            Assert.False(manager.IsDisabledByUrl(ExclusionMode.Assess, "reflected-xss", "/admin/users", out _));
            Assert.False(manager.IsDisabledByUrl(ExclusionMode.Assess, "sql-injection", "/home", out _));

            // ALL without urls covers every url of every protect rule, and only in protect mode.
            Assert.True(manager.IsDisabledByUrl(ExclusionMode.Protect, "sql-injection", "/home", out name));
            Assert.Equal("everything", name);
            Assert.True(manager.HasUrlExclusionsForAllRules(ExclusionMode.Protect));
            Assert.False(manager.HasUrlExclusionsForAllRules(ExclusionMode.Assess));
        }

        [Fact]
        public void Nothing_is_excluded_before_initialization()
        {
            var manager = new ExclusionManager();
            manager.Initialize(null);

            Assert.False(manager.IsDisabledByUrl(ExclusionMode.Protect, "sql-injection", "/home", out var name));
            Assert.Null(name);
            Assert.False(manager.IsCodeExclusion(ExclusionMode.Protect, "sql-injection", new[] { "Any.Frame" }, out _));
        }

        [Fact]
        public void Input_exclusions_match_the_whole_name_of_their_input_type()
        {
            var manager = Initialized(new AppExclusionSettings
            {
                InputExclusions = new List<InputExclusion>
                {
                    new InputExclusion
                    {
                        Name = "id", Modes = new List<string> { "defend" }, InputType = ExclusionInputType.PARAMETER, InputName = "id",
                        MatchStrategy = UrlMatchingStrategy.ALL
                    },
                    new InputExclusion
                    {
                        Name = "upload-body", Modes = new List<string> { "defend" }, InputType = ExclusionInputType.BODY,
                        Urls = new List<string> { "/upload" }, MatchStrategy = UrlMatchingStrategy.ONLY
                    }
                }
            });

            Assert.True(manager.IsInputExclusion(ExclusionMode.Protect, "sql-injection", "/x", ExclusionInputType.PARAMETER, "ID", out var name));
            Assert.Equal("id", name);
            Assert.False(manager.IsInputExclusion(ExclusionMode.Protect, "sql-injection", "/x", ExclusionInputType.PARAMETER, "userid", out _));
            Assert.False(manager.IsInputExclusion(ExclusionMode.Protect, "sql-injection", "/x", ExclusionInputType.HEADER, "id", out _));
            Assert.True(manager.HasParameterExclusions(ExclusionMode.Protect));
            Assert.False(manager.HasParameterExclusions(ExclusionMode.Assess));

            // A body exclusion ignores the input name and matches by url only.
            Assert.True(manager.IsBodyExclusion(ExclusionMode.Protect, "xxe", "/upload", out name));
            Assert.Equal("upload-body", name);
            Assert.False(manager.IsBodyExclusion(ExclusionMode.Protect, "xxe", "/other", out _));
        }

        [Fact]
        public void Code_and_queue_exclusions_match_their_denylist_and_names()
        {
            var manager = Initialized(new AppExclusionSettings
            {
                CodeExclusions = new List<CodeExclusion>
                {
                    new CodeExclusion { Name = "vendor", Modes = new List<string> { "defend" }, Rules = new List<string> { "sql-injection" }, Denylist = new List<string> { "Vendor.Lib" } }
                },
                QueueExclusions = new List<QueueExclusion>
                {
                    new QueueExclusion { Name = "jobs", Modes = new List<string> { "assess" }, QueueNames = new List<string> { "^jobs-" } }
                }
            });

            var stack = new[] { "App.Controllers.Home.Index", "Vendor.Lib.Query.Run" };
            Assert.True(manager.IsCodeExclusion(ExclusionMode.Protect, "sql-injection", stack, out var name));
            Assert.Equal("vendor", name);
            Assert.False(manager.IsCodeExclusion(ExclusionMode.Protect, "cmd-injection", stack, out _));
            Assert.False(manager.IsCodeExclusion(ExclusionMode.Protect, "sql-injection", new[] { "App.Controllers.Home.Index" }, out _));

            Assert.True(manager.IsQueueExclusion(ExclusionMode.Assess, "sql-injection", "JOBS-nightly", out name));
            Assert.Equal("jobs", name);
            Assert.False(manager.IsQueueExclusion(ExclusionMode.Assess, "sql-injection", "orders", out _));
            Assert.False(manager.IsQueueExclusion(ExclusionMode.Protect, "sql-injection", "jobs-nightly", out _));
        }

        [Fact]
        public void Code_exclusion_rules_apply_only_in_a_listed_mode()
        {
            var manager = Initialized(new AppExclusionSettings
            {
                CodeExclusions = new List<CodeExclusion>
                {
                    new CodeExclusion { Name = "vendor", Modes = new List<string> { "assess" }, Rules = new List<string> { "sql-injection" }, Denylist = new List<string> { "Vendor.Lib" } }
                }
            });

            var stack = new[] { "App.Controllers.Home.Index", "Vendor.Lib.Query.Run" };
            Assert.False(manager.IsCodeExclusion(ExclusionMode.Protect, "sql-injection", stack, out _));
        }

        [Fact]
        public void Input_exclusion_rules_apply_only_in_a_listed_mode()
        {
            var manager = Initialized(new AppExclusionSettings
            {
                InputExclusions = new List<InputExclusion>
                {
                    new InputExclusion
                    {
                        Name = "id", Modes = new List<string> { "assess" }, Rules = new List<string> { "sql-injection" }, InputType = ExclusionInputType.PARAMETER,
                        InputName = "id", MatchStrategy = UrlMatchingStrategy.ALL
                    }
                }
            });

            Assert.False(manager.IsInputExclusion(ExclusionMode.Protect, "sql-injection", "/x", ExclusionInputType.PARAMETER, "id", out _));
        }
    }
}
