/*
 * Order states carrying Description texts, plus an extension that reads those texts back from any
 * enum value.
 */
using System;
using System.ComponentModel;

namespace Brarovo.Front.CaterBookPlugin
{
    /// <summary>
    /// The values are 1, 2, 4 and 5. Nothing uses 3, so (EnumOrderState)3 has no named member.
    /// </summary>
    public enum EnumOrderState
    {
        [Description("Sale")]
        Sale = 1,
        [Description("SaleRefund")]
        SaleRefund = 2,
        [Description("Refund")]
        Refund = 4,
        [Description("RefundClosed")]
        RefundClosed =5,
    }

    internal static class EnumExtensions
    {
        /// <summary>
        /// The value's Description attribute text, or its name when it has none.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            // The field is looked up by value.ToString(), which must name a member. For an unnamed
            // value such as 3, GetField returns null.
            var attribute = (DescriptionAttribute)Attribute.GetCustomAttribute(value.GetType().GetField(value.ToString()), typeof(DescriptionAttribute));
            return attribute?.Description ?? value.ToString();
        }
    }

}
