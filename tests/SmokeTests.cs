using Xunit;
public class SmokeTests {
    [Fact] public void Tooltip() { Assert.True(ClientShellPolicy.Tooltip(new string('a', 64)).Length <= 63); }
}
