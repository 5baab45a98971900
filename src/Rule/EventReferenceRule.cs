/*
 * Reports GM2025 where code refers to an alarm or user event that the target object does not
 * define, and offers a quick fix that creates the missing event. Calls to event_user and alarm_set
 * with a literal first argument, and alarm[n] with one literal index, are checked against the
 * object behind SelfContext and its ancestors. SelfContext starts as the visited context; for the
 * body of each with block it is switched to the resolved target and afterwards restored. Numbers
 * outside the event kind's range are reported without a quick fix.
 */
using System.Linq;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.Rule.Compiler;
using DalroMex.Feather.Utility;
using SolbeTec.Resources;

namespace DalroMex.Feather.Rule
{
	/// <summary>
	/// Handles rule <b>GM2025</b>
	/// <para/>
	/// Object does not contain an event.
	/// </summary>
	[GmlVisitor]
	public sealed class EventReferenceRule : ContextualVisitor
	{
		/// <summary>
		/// User events are stored as other-type events numbered from 10, so event_user(3) is
		/// checked as event number 13.
		/// </summary>
		private const int EventUserBaseIndex = 10;
		/// <summary>
		/// Context whose object is searched for the event; it differs from Context only inside with
		/// blocks.
		/// </summary>
		ResourceContext? SelfContext;

		public EventReferenceRule(ResourceContext context)
			: base(context)
		{
			SelfContext = this.Context;
		}

		public override int Visit(FunctionExpression expression)
		{
			// Only the body of an event's root function is walked; any other function expression,
			// including nested ones, is not visited.
			if (Context.RootExpression == expression && Context.ParentContext.Type == ContextType.Event)
			{
				expression.Body.Accept(this);
			}

			return 0;
		}

		public override int Visit(CallExpression expression)
		{
			if (expression.Arguments.FirstOrDefault() is NumberExpression numberExpression)
			{
				int number = (int)(numberExpression.Value);
				switch (expression.Function)
				{
					case "event_user":
						// Valid user events are 0 to 15, so event_user(16) maps to 26, which is
						// out of range and is reported with no quick fix.
						int eventindex = EventUserBaseIndex + number;
						MarkIfInvalidEvent(expression.FunctionToken!, expression.EndToken!, (int)GMEvent.EventType.other, eventindex, EventUserBaseIndex, EventUserBaseIndex + 15);
						break;
					case "alarm_set":
						// Alarm numbers 0 to 11 are accepted, the same range used for alarm[n]
						// below.
						MarkIfInvalidEvent(expression.FunctionToken!, expression.EndToken!, (int)GMEvent.EventType.alarm, number, 0, 11);
						break;
				}
			}
			return base.Visit(expression);
		}

		public override int Visit(ArrayExpression expression)
		{
			//Check alarm[number]
			if (expression.Left is not IdentifierExpression ident || ident.Value != "alarm")
				return base.Visit(expression);

			// Only a single literal index is checked; alarm[i] or a two-index access is left
			// alone.
			if (expression.IndexX is not NumberExpression number || expression.IndexY != null)
				return base.Visit(expression);

			int value = (int)number.Value;
			MarkIfInvalidEvent(ident.Token!, expression.EndToken!, (int)GMEvent.EventType.alarm, value, 0, 11);

			return base.Visit(expression);
		}

		public override int Visit(ScriptExpression expression)
		{
			if (FeatherRuntime.Settings.LintRule.GM2025 == LintType.Ignore)
				return 0;

			return base.Visit(expression);
		}

		public override int Visit(WithExpression expression)
		{
			ResourceContext? prevcontext = SelfContext;
			// Resolves the object that owns the current event, so its instance variables can also
			// name the with target.
			SelfContext!.Project.Contexts.TryGetObjectFromEvent(SelfContext, out ResourceContext? containingObject);

			if (expression.Capture is IdentifierExpression identifier)
			{
				// A variable whose type carries a context, found among instance, local or
				// owning-object variables, takes precedence over an object of the same name.
				if ((SelfContext.Meta.InstanceVariables.TryGetValue(identifier.Value, out GmlVariable? variable)
					|| SelfContext.Meta.LocalVariables.TryGetValue(identifier.Value, out variable)
					|| containingObject?.Meta.InstanceVariables.TryGetValue(identifier.Value, out variable) == true)
					&& variable.Type.Context is not null
				)
				{
					SelfContext = variable.Type.Context;
				}
				else if (Context.Project.Contexts.TryGetObject(identifier.Value, out ResourceContext? objcontext))
				{
					// The identifier is an object name.
					SelfContext = objcontext;
				}
			}
			else if (expression.Capture is ArrayExpression arrayExpression)
			{
				// the with target can be an array of instances so we gotta unwrap that
				if (arrayExpression.Left is IdentifierExpression ident
					&& (SelfContext.Meta.InstanceVariables.TryGetValue(ident.Value, out GmlVariable? variable)
						|| containingObject?.Meta.InstanceVariables.TryGetValue(ident.Value, out variable) == true)
					&& variable.Type.ElementType is not null)
				{
					// For an array of instances, the element type's context becomes the target.
					SelfContext = variable.Type.ElementType.Context;
				}
			}
			else
			{
				// Any other capture is visited normally, and the target stays unchanged.
				expression.Capture.Accept(this);
			}

			// Falls back to the previous target if resolution produced null; the previous target
			// is restored once the body is done.
			SelfContext = SelfContext ?? prevcontext;
			expression.Body.Accept(this);
			SelfContext = prevcontext;
			return 0;
		}

		private void MarkIfInvalidEvent(Token startToken, Token endToken, int eventtype, int enumb, int emin, int emax)
		{
			if (enumb >= emin && enumb <= emax)
			{
				if (!ObjectHasEvent(eventtype, enumb))
					Mark(startToken, endToken, eventtype, enumb, true);
			}
			else
			{
				Mark(startToken, endToken, eventtype, enumb, false);
			}
		}

		private void Mark(Token startToken, Token endToken, int eventtype, int enumb, bool fixable)
		{
			string eventname = "Unknown";
			if (eventtype == (int)GMEvent.EventType.other)
			{
				// The message uses the user-facing number: event number 13 is shown as "Event User
				// 3".
				eventname = $"Event User {enumb - EventUserBaseIndex}";
			}
			else if (eventtype == (int)GMEvent.EventType.alarm)
			{
				eventname = $"Alarm {enumb}";
			}
			Context.RaiseLintMessage(startToken, endToken, "GM2025", eventname);
			if (fixable)
			{
				// Create fix
				ResourceContext? targetContext = SelfContext;
				// The target is copied into a local before the quick fix is raised, so the event
				// is created on the with target even though SelfContext is restored before the
				// quick fix runs.
				Context.RaiseQuickFix(startToken, endToken, $"Add event '{eventname}'", fix, "10_Ungrouped");
				void fix()
				{
					GMEvent ev = ObjectUtility.CreateEvent(targetContext!, eventtype, enumb);
					// The new event is opened on the object it was created on, which is the with
					// target inside a with block.
					FeatherRuntime.HACK_OpenSearchResult(ev.parent!, ev);
				}
			}
		}

		/// <summary>
		/// Checks if the target object has the event.
		/// <para/>
		/// Will recursively search the target object's parents if it has any.
		/// </summary>
		private bool ObjectHasEvent(int eventtype, int enumb)
		{
			GMObject? gMObject = null;
			if (SelfContext!.Type == ContextType.Object)
			{
				gMObject = SelfContext.Container as GMObject;
			}
			else if (SelfContext.Type == ContextType.Event && SelfContext.Project.Contexts.TryGetObjectFromEvent(SelfContext, out ResourceContext? objectContext))
			{
				gMObject = objectContext.Container as GMObject;
			}

			// When no object can be found for the target, the event is treated as present and
			// nothing is reported.
			if (gMObject is null)
				return true;

			// Checks the object itself first, then each parent in turn.
			for (GMObject? obj = gMObject; obj != null; obj = obj.parentObjectId)
			{
				if (obj.eventList.Any(x => x.eventType == eventtype && x.eventNum == enumb))
					return true;
			}
			return false;
		}
	}
}
