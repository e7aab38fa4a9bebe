namespace TalraZo.System.Security.Principal
{
	using global::System;
	using global::System.Security.Principal;

	/// <summary>Carries the principal of a call context.</summary>
	[Serializable]
	internal class PrincipalHolder
	{
		internal IPrincipal Principal;
	}
}
