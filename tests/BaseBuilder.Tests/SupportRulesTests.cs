using BaseBuilder;
using Xunit;

namespace BaseBuilder.Tests;

public class SupportRulesTests
{
}
