namespace TalraZo.System.Security.Principal
{
	using global::System;

	/// <summary>Carries the principal of a call context.</summary>
	[Serializable]
	internal class PrincipalHolder
	{
	}
}
