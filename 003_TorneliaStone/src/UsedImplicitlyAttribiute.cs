/*
 * Attribute for fields, methods and properties that carries one free-text string, WhereItsUsed,
 * naming where the member is used.
 */
using System;
using static System.AttributeTargets;

namespace Tornelia.Stone
{
    [AttributeUsage(Field | Method | Property)]
    public sealed class UsedImplicitlyAttribiute : Attribute
    {
        public string WhereItsUsed { get; }

        public UsedImplicitlyAttribiute(string whereItsUsed)
        {
            WhereItsUsed = whereItsUsed;
        }
    }
}
