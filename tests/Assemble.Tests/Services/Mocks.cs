using Moq;

namespace Assemble.Tests.Services;

internal static class Mocks
{
    // A mock whose every member answers with an empty value or another such mock.
    public static T Loose<T>() where T : class => new Mock<T> { DefaultValue = DefaultValue.Mock }.Object;
}
