/*
 * Enums with fixed numeric values for assertion conditions, collection access and implicit-use
 * kinds and targets; in the three [Flags] enums values combine bits, so
 * ImplicitUseKindFlags.Default is 1|2|4 = 7.
 */
using System;

namespace lorverel.Annotations
{
    public enum AssertionConditionType
    {
        IS_TRUE = 0,

        IS_FALSE = 1,

        IS_NULL = 2,

        IS_NOT_NULL = 3,
    }

    [Flags]
    public enum CollectionAccessType
    {
        None = 0,
        Read = 1,
        ModifyExistingContent = 2,
        /// <summary>
        /// Equals 2|4 = 6, so it carries the ModifyExistingContent bit and a test for that bit also
        /// matches UpdatedContent.
        /// </summary>
        UpdatedContent = ModifyExistingContent | 4
    }

    [Flags]
    public enum ImplicitUseKindFlags
    {
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,

        Access = 1,

        Assign = 2,

        InstantiatedWithFixedConstructorSignature = 4,

        InstantiatedNoFixedConstructorSignature = 8,
    }

    [Flags]
    public enum ImplicitUseTargetFlags
    {
        Default = Itself,
        Itself = 1,
        Members = 2,
        WithMembers = Itself | Members,
        WithInheritors = 4
    }
}
