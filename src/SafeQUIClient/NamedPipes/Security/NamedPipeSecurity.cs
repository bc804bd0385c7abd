/*
 * Models the access control list of a named pipe on top of the framework's native object security,
 * treating the pipe as a file object. Rules enter through typed wrappers that call the base class,
 * and the base class marks the matching section as modified. Persist then writes only the modified
 * sections to a pipe handle and clears the marks, so a second Persist with no new changes passes
 * no section. The server stream uses the handle constructor to read a pipe's current security and
 * Persist to apply a new one.
 */
using System;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using SafeQUIClient.NamedPipes.NativeMethods;
using System.Runtime.InteropServices;

namespace SafeQUIClient.NamedPipes.Security
{
    public class NamedPipeSecurity : NativeObjectSecurity
    {
        /// <summary>
        /// Initializes an instance of the <b>NamedPipeSecurity</b> class from an existing securable object.
        /// </summary>
        /// <param name="handle">A handle to an existing named pipe object.</param>
        /// <param name="sections">Specific sections of the named pipe security descriptor to retrieve.</param>
        public NamedPipeSecurity(SafeHandle handle, AccessControlSections sections)
            : base(false, ResourceType.FileObject, handle, sections)
        {
        }
        /// <summary>
        /// Creates a new instance of the <b>NamedPipeSecurity</b> class.
        /// </summary>
        public NamedPipeSecurity()
            : base(false, ResourceType.FileObject)
        {
        }
        public override Type AccessRightType
        {
            get { return typeof(PipeAccessRule); }
        }

        /// <summary>
        /// The base class calls this when it builds rules from the raw descriptor, for example in
        /// GetAccessRules, so each access rule it hands back is a PipeAccessRule and the casts in
        /// the remove methods succeed.
        /// </summary>
        public override AccessRule AccessRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type)
        {
            return new PipeAccessRule(identityReference, accessMask, isInherited, inheritanceFlags, propagationFlags, type);
        }

        public override Type AccessRuleType
        {
            get { return typeof(PipeAccessRule); }
        }

        /// <summary>
        /// Counterpart of AccessRuleFactory for audit rules read from the descriptor.
        /// </summary>
        public override AuditRule AuditRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AuditFlags flags)
        {
            return new PipeAuditRule(identityReference, accessMask, isInherited, inheritanceFlags, propagationFlags, flags);
        }

        public override Type AuditRuleType
        {
            get { return typeof(PipeAuditRule); }
        }
        /// <summary>
        /// Maps each modified flag to its section. For example, with access rules and owner changed
        /// and nothing else, the result is Access | Owner, and with no change it stays None.
        /// </summary>
        internal AccessControlSections GetAccessControlSectionsFromChanges()
        {
            AccessControlSections includeSections = AccessControlSections.None;
            // Plain assignment is enough here because this is the first test and the value is
            // still None.
            if (this.AccessRulesModified) includeSections = AccessControlSections.Access;
            if (this.AuditRulesModified) includeSections |= AccessControlSections.Audit;
            if (this.OwnerModified) includeSections |= AccessControlSections.Owner;
            if (this.GroupModified) includeSections |= AccessControlSections.Group;
            return includeSections;
        }
        internal void Persist(Microsoft.Win32.SafeHandles.SafeFileHandle handle)
        {
            // The write lock keeps the rules and the modified flags steady while they are read,
            // written and cleared.
            this.WriteLock();
            try
            {
                // Only changed sections are sent, so unchanged parts such as the owner are not
                // rewritten on the handle.
                AccessControlSections includeSections = GetAccessControlSectionsFromChanges();
                base.Persist(handle, includeSections);
                // Reached only if the base Persist did not throw; on failure the flags stay set
                // and a later call retries the same sections.
                OwnerModified = GroupModified = AuditRulesModified = AccessRulesModified = false;
            }
            finally
            {
                this.WriteUnlock();
            }
        }
        /// <summary>
        /// The wrappers from here on accept only pipe rule types and pass them to the base class,
        /// which marks the access or audit section as modified for the next Persist.
        /// </summary>
        public void AddAccessRule(PipeAccessRule rule)
        {
            base.AddAccessRule(rule);
        }
        public void SetAccessRule(PipeAccessRule rule)
        {
            base.SetAccessRule(rule);
        }
        public void ResetAccessRule(PipeAccessRule rule)
        {
            base.ResetAccessRule(rule);
        }
        /// <summary>
        /// Returns the base class result; a null rule throws before any search.
        /// </summary>
        public bool RemoveAccessRule(PipeAccessRule rule)
        {
            if (rule == null) throw new ArgumentNullException("rule");
            // Reads explicit and inherited rules with identities given in the same type as the
            // rule's identity, so the equality test below compares like with like.
            AuthorizationRuleCollection rules = GetAccessRules(true, true, rule.IdentityReference.GetType());
            for (int i = 0; i < rules.Count; i++)
            {
                PipeAccessRule currentRule = rules[i] as PipeAccessRule;
                // Rules of any other class are skipped.
                if (currentRule == null) continue;
                // A rule with the same rights, identity and allow or deny type exists, so the rule
                // is removed exactly as given.
                if ((currentRule.PipeAccessRights == rule.PipeAccessRights)
                    && (currentRule.IdentityReference == rule.IdentityReference)
                    && (currentRule.AccessControlType == rule.AccessControlType))
                    return base.RemoveAccessRule(rule);
            }
            // No such rule: removal is retried with a rule carrying the mask that
            // PipeAccessRule.AccessMaskFromRights returns for these rights under Deny, with every
            // other field copied.
            return base.RemoveAccessRule(new PipeAccessRule(rule.IdentityReference,
                                                                 PipeAccessRule.AccessMaskFromRights(rule.PipeAccessRights, AccessControlType.Deny),
                                                                 rule.IsInherited, rule.InheritanceFlags, rule.PropagationFlags, rule.AccessControlType));
        }

        public void RemoveAccessRuleAll(PipeAccessRule rule)
        {
            base.RemoveAccessRuleAll(rule);
        }
        /// <summary>
        /// Same search and fallback as RemoveAccessRule, but through the base
        /// RemoveAccessRuleSpecific and with no result.
        /// </summary>
        public void RemoveAccessRuleSpecific(PipeAccessRule rule)
        {
            if (rule == null) throw new ArgumentNullException("rule");
            AuthorizationRuleCollection rules = GetAccessRules(true, true, rule.IdentityReference.GetType());
            for (int i = 0; i < rules.Count; i++)
            {
                PipeAccessRule currentRule = rules[i] as PipeAccessRule;
                if (currentRule == null) continue;
                if ((currentRule.PipeAccessRights == rule.PipeAccessRights) && (currentRule.IdentityReference == rule.IdentityReference) && (currentRule.AccessControlType == rule.AccessControlType))
                {
                    base.RemoveAccessRuleSpecific(rule);
                    return;
                }
            }
            base.RemoveAccessRuleSpecific(new PipeAccessRule(rule.IdentityReference,
                                                                 PipeAccessRule.AccessMaskFromRights(rule.PipeAccessRights, AccessControlType.Deny),
                                                                 rule.IsInherited, rule.InheritanceFlags, rule.PropagationFlags, rule.AccessControlType));
        }
        /// <summary>
        /// Audit wrappers pass straight to the base class with no search.
        /// </summary>
        public void AddAuditRule(PipeAuditRule rule)
        {
            base.AddAuditRule(rule);
        }
        public void SetAuditRule(PipeAuditRule rule)
        {
            base.SetAuditRule(rule);
        }
        public bool RemoveAuditRule(PipeAuditRule rule)
        {
            return base.RemoveAuditRule(rule);
        }
        public void RemoveAuditRuleAll(PipeAuditRule rule)
        {
            base.RemoveAuditRuleAll(rule);
        }
        public void RemoveAuditRuleSpecific(PipeAuditRule rule)
        {
            base.RemoveAuditRuleSpecific(rule);
        }

    }
}
