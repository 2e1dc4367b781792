namespace Program.Tests;

public class StdIOChannelTests
{
}
