// Stand-in for Mono.Android's Android.Runtime.ResourceIdManager, which is not on these machines.
// On a phone it fixes up the generated resource ids in src/Resource*.Designer.cs; here there are none to fix.
namespace Android.Runtime;

public static class ResourceIdManager
{
	public static void UpdateIdValues()
	{
	}
}
