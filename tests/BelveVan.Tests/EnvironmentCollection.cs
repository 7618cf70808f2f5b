using Xunit;

namespace BelveVan.Tests;

/// <summary>Tests that point HOME / XDG_* at a test folder run one at a time.</summary>
[CollectionDefinition("Environment", DisableParallelization = true)]
public class EnvironmentCollection;
