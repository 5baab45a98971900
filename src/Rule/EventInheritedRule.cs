/*
 * Flags event_inherited or action_inherited calls in an object event that has nothing to inherit.
 * Visiting records the last such call in Source. LintResult then raises GM2040 at that call's
 * start unless an ancestor object defines the same event type and number, or the event is type 8,
 * number 0.
 */
using System.Linq;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;
using SolbeTec.Resources;

namespace DalroMex.Feather.Rule
{
	/// <summary>
	/// Handles rule <b>GM2040</b>
	/// <para/>
	/// Inherited event has to be called when overriding an event.
	/// </summary>
	[GmlVisitor]
	public sealed class EventInheritedRule : SemanticContextualVisitor
	{
		public EventInheritedRule(ResourceContext context)
			: base(context)
		{ }

		protected override void LintResult()
		{
			if (this.Source != null && !IsContextInheritedEvent())
			{
				this.Context.RaiseLintMessage(this.Source.StartToken, "GM2040");
			}
		}

		public override int Visit(CallExpression expression)
		{
			if (expression.Function == "event_inherited" || expression.Function == "action_inherited")
				this.Source = expression;

			return base.Visit(expression);
		}

		public override int Visit(ScriptExpression expression)
		{
			if (FeatherRuntime.Settings.LintRule.GM2040 == LintType.Ignore)
				return 0;

			return base.Visit(expression);
		}

		private bool IsContextInheritedEvent()
		{
			if (Context.Container is not GMEvent gmevent)
				return false;

			if (Context.Container.parent is not GMObject parent)
				return false;

			// This event type and number is accepted without looking at any parent.
			if (gmevent.eventType == 8 && gmevent.eventNum == 0)
				return true;

			// The search starts at the parent, not at the object itself, and walks up the parent
			// chain.
			GMObject? current = parent.parentObjectId;
			while (current != null)
			{
				if (current.eventList.Any(x => x.eventNum == gmevent.eventNum && x.eventType == gmevent.eventType))
					return true;
				current = current.parentObjectId;
			}

			return false;
		}
	}
}
