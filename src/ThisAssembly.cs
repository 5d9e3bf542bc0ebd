internal class ThisAssembly
{
    /// <summary>
    /// Written by hand: the generator that fills this in from the build is not available.
    /// </summary>
    public const string AssemblyFileVersion = Project.Version;

    /// <summary>
    /// User-facing texts, read as constants so status and error reports need no resource lookup.
    /// </summary>
    public static class Strings
    {
        public const string DefaultTitle = "GitHub Evvira";

        public static class Auth
        {
            public const string OK = "GitHub Evvira: signed in";
            public const string NotAuthorized = "GitHub Evvira: this account is not authorized to use GitHub Evvira";
        }

        public static class LSP
        {
            public const string Failed = "GitHub Evvira failed to start its agent";
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("ThisAssembly.Project", "1.2.12")]
    public static class Project
    {
        public const string Company = "GitHub";
        public const string Product = "Evvira";
        public const string Title = "GitHub Evvira";
        public const string Description = "GitHub Evvira is an AI pair programmer that helps you write code faster and with less work. Requires Visual Studio 2022 17.5.5 or later.";
        public const string PackageId = "GitHub.Evvira.Vsix";
        public const string Version = "1.156.0.0";
        public const string VersionPrefix = "42.42.42";
        public const string VersionSuffix = "refs-tags-v1.156.0.0.3922";
        public const string PublicKey = "002400000480000094000000060200000024000052534131000400000100010095e65a15eb4a081f3ef4bd678dc41b09bd2f5c7183c9835c5a7aac72918c246f394ee261d92afb5c107cb4c92091573b1ca613f97b1af48f147ad9d71fc03d35d5d40f49fc7a7a99e32f15c1f87e2e7fd175427138a643718f1699c66f0f5e118e1dcdd9a4f83687c620b57440edf136193dddbc5ea3b0f2265059053562c9ee";
        public const string PublicKeyToken = "ea394376e243fe78";
        public const string AssemblyName = "GitHub.Evvira.Vsix";
        public const string RootNamespace = "GitHub.Evvira";
        public const string TargetFrameworkIdentifier = ".NETFramework";
        public const string TargetFrameworkMoniker = ".NETFramework,Version=v4.7.2";
        public const string TargetFrameworkVersion = "v4.7.2";
        public const string RepositoryBranch = "v1.156.0.0";
        public const string RepositorySha = "82fafb995";
        public const string RepositoryCommit = "82fafb995ce7327d8dec49468c1d6799edfa5d5c";
        public const string AgentVersion = "1.156.0";
        public const string AgentReleaseTag = "1.156.0";
        public const string AgentRun = "";
    }
}
