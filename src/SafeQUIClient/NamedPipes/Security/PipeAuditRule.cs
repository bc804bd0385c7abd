using System.Security.AccessControl;
using System.Security.Principal;

namespace SafeQUIClient.NamedPipes.Security
{
	/// <summary>
	/// An audit rule of a named pipe's security
	/// </summary>
	public class PipeAuditRule : AuditRule
	{
		/// <summary>
		/// Creates a rule from an access mask.
		/// </summary>
		public PipeAuditRule(IdentityReference identity, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AuditFlags flags)
			: base(identity, accessMask, isInherited, inheritanceFlags, propagationFlags, flags)
		{
		}
	}
}
