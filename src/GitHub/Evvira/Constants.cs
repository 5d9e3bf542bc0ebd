/*
 * Collects the fixed identifiers shared across the extension: GUIDs, names, timing values, command
 * and image identifiers, context names, language ids and log levels. Every value is const or
 * static readonly. Values that mirror the command table resource stay correct only while both
 * sides are edited together.
 */
using System;
using System.ComponentModel.Design;
using Microsoft.VisualStudio.Imaging.Interop;

namespace GitHub.Evvira
{
    public class Constants
    {
        // Must match the values in .vsct file
        public const string PackageGuidString = "22818076-B98C-4525-B959-C9E12FF2433C";
        /// <summary>
        /// Built from PackageGuidString so the two forms cannot drift apart. The string stays const
        /// because attribute arguments must be compile-time constants, and a Guid cannot be one.
        /// </summary>
        public static readonly Guid PackageGuid = new Guid(PackageGuidString);
        public const string SettingsOptionPageGuidString = "F537FB30-A54E-4BD7-8EE0-5AE9D2C953E1";
        public const string OutputWindowPaneName = "GitHub Evvira";
        public static readonly Guid OutputWindowPaneGuid = new Guid("{9F75107C-8A29-46E0-821E-3B635CB3EE88}");
        public const string ToolWindowPaneGuidString = "DF72777A-9FAD-4A96-A35F-866EFD0A1CE4";
        public const string DefaultDiagnosticName = "GitHub.Evvira";
        public const string ProposalDescription = "Evvira";
        public const string FeatureName = "GitHub.Evvira";
        public const int EvviraServiceTimeoutInterval = 200;
        public const int DebounceInterval = 250;

        public const int TotalDaysToAlwaysShowSuggestionTip = 7;

        /// <summary>
        /// Registry key:Value
        /// Microsoft VS
        ///     InlineSuggestionPreview: value 1 for "enabled", 2 for "disabled"
        /// </summary>
        public const string IntellicodeExtensionId = "IntelliCode.VSIX.598224b2-b987-401b-8509-f568d0c0b946";
        public const int IntellicodeLineCompletionsEnabled = 1;
        public const int IntellicodeLineCompletionsDisabled = 2;

        // The guid for the VS IntelliCode extension's settings page
        public const string IntelliCodeSettingsPageGuidString = "c6a0ae28-f8eb-330b-8012-35a3022dded0";

        /// <summary>
        /// Command IDs.
        /// </summary>
        public static class Commands
        {
            /// <summary>
            /// Command set GUID that should match the .vsct file.
            /// </summary>
            public static readonly Guid CommandSet = new Guid("04F922B4-B0A6-4A29-B759-50149B4C1EA0");
            /// <summary>
            /// A CommandID is equal to another only when both the set GUID and the number match, so
            /// every number in this set has to be unique. The numbers are not contiguous: for
            /// example, 4134 and 4146 are not used here.
            /// </summary>
            public static readonly CommandID SignInCommand = new CommandID(CommandSet, 4128);
            public static readonly CommandID SignOutCommand = new CommandID(CommandSet, 4129);
            public static readonly CommandID SignInWithDeviceFlowCommand = new CommandID(CommandSet, 4148);
            public static readonly CommandID LearnMoreCommand = new CommandID(CommandSet, 4130);
            public static readonly CommandID ToggleEvviraCommand = new CommandID(CommandSet, 4131);
            public static readonly CommandID ToggleSolutionCommand = new CommandID(CommandSet, 4132);
            public static readonly CommandID ToggleLanguageCommand = new CommandID(CommandSet, 4133);
            public static readonly CommandID TriggerInlineSuggestionCommand = new CommandID(CommandSet, 4135);
            public static readonly CommandID OpenEvvira = new CommandID(CommandSet, 4136);
            public static readonly CommandID SettingsCommand = new CommandID(CommandSet, 4145);
        }

        /// <summary>
        /// Image IDs.
        /// Not that these GUIDs and Ids are defined in the .vsct file.
        /// </summary>
        public static class Images
        {
            private static readonly Guid Guid = new Guid("DEA5159E-1D65-4D14-9364-9B67549E6069");
            /// <summary>
            /// The object initializer assigns the private Guid field to the moniker's Guid
            /// property, and Id 1 picks the image within that GUID's set.
            /// </summary>
            public static readonly ImageMoniker Evvira = new ImageMoniker { Guid = Guid, Id = 1 };
        }

        public static class ContentTypes
        {
            public const string CSharp = "CSharp";
        }

        public static class Context
        {
            /// <summary>
            /// Context names reuse the GitHub.Evvira prefix of FeatureName so they stay distinct
            /// from contexts defined by other packages.
            /// </summary>
            public const string CreateProviderFailed = "GitHub.Evvira.CreateProviderFailed";
            public const string CreatingProvider = "GitHub.Evvira.CreatingProvider";
            public const string ProposalActive = "GitHub.Evvira.ProposalActive";
        }

        public static class LangId
        {
            /// <summary>
            /// Lower-case, unlike ContentTypes.CSharp, so the two strings are not equal under an
            /// ordinal comparison.
            /// </summary>
            public const string CSharp = "csharp";
        }

        public static class LogLevels
        {
            public const string Verbose = "Verbose";
            public const string Info = "Info";
            public const string Error = "Error";
        }

        public static class Menus
        {
            /// <summary>
            /// 0x1000 is 4096 in decimal, which is below every command number in Commands; those
            /// run from 4128 to 4148.
            /// </summary>
            public const int TextEditorMarginMenu = 0x1000;
        }
    }
}
