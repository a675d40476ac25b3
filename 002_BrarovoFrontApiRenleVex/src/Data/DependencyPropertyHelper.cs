/*
 * Registers a WPF dependency property owned by TDepObj, typed by the lambda's result and named
 * after its member, as in o => o.TSSummary.
 */
using System;
using System.Linq.Expressions;
using System.Windows;

namespace Brarovo.Front.Api.RenleVex.Data
{
	public static class DependencyPropertyHelper<TDepObj> where TDepObj : DependencyObject
	{
		public static DependencyProperty Register<TProp>(Expression<Func<TDepObj, TProp>> expression)
		{
			if (expression == null)
			{
				throw new ArgumentNullException(nameof(expression));
			}

			// A lambda body that is not a member access throws InvalidCastException here.
			return DependencyProperty.Register(((MemberExpression) expression.Body).Member.Name,  typeof(TProp), typeof(TDepObj));
		}
	}
}
