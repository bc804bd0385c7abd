using System.Security.AccessControl;
using System.Security.Principal;

namespace SafeQUIClient.NamedPipes.Security
{
	/// <summary>
	/// An access rule of a named pipe's security
	/// </summary>
	public class PipeAccessRule : AccessRule
	{
		/// <summary>
		/// Creates a rule from an access mask.
		/// </summary>
		public PipeAccessRule(IdentityReference identity, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type)
			: base(identity, accessMask, isInherited, inheritanceFlags, propagationFlags, type)
		{
		}

		/// <summary>
		/// Gets the rights that the rule allows or denies.
		/// </summary>
		public PipeAccessRights PipeAccessRights
		{
			get { return (PipeAccessRights)AccessMask; }
		}

		/// <summary>
		/// Turns rights into an access mask: an allow rule always grants Synchronize too, and a
		/// deny rule denies it only with full control, so that waiting on the pipe stays possible.
		/// </summary>
		public static int AccessMaskFromRights(PipeAccessRights rights, AccessControlType controlType)
		{
			if (controlType == AccessControlType.Allow) return (int)(rights | PipeAccessRights.Synchronize);
			if (rights == PipeAccessRights.FullControl) return (int)rights;
			return (int)(rights & ~PipeAccessRights.Synchronize);
		}
	}
}
