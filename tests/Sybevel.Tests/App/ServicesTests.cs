using Microsoft.Extensions.DependencyInjection;
using Sybevel.App;
using Sybevel.Engine;

namespace Sybevel.Tests.App;

[Collection(nameof(AppPaths))]
public class ServicesTests
{
    [Fact]
    public void Every_service_the_app_registers_resolves()
    {
        Environment.SetEnvironmentVariable(AppPaths.SandboxVariable, Directory.CreateTempSubdirectory("sybevel-app-").FullName);
        try
        {
            var services = new ServiceCollection();
            var provider = Program.BuildServices(services);
            foreach (var type in services.Select(d => d.ServiceType).Where(t => !t.IsGenericTypeDefinition).Distinct())
            {
                var resolved = provider.GetServices(type).ToList();
                Assert.NotEmpty(resolved);
                Assert.All(resolved, Assert.NotNull);
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable(AppPaths.SandboxVariable, null);
        }
    }
}
