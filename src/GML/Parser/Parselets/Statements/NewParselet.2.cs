using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements {
	internal sealed class NewParselet : IPrefixExpressionParselet {
		public Expression Parse(Parser parser, Token token) {
			// Precedence 16 stops before looser operators so the operand of new stays tight.
			Expression Expression = parser.ParseExpression(16, false);

			// This is a hack so that we make the call expression
			// contain the call expression.
			//
			// ```gml
			// var Thing = new Foo.Bar().Thing();
			// ```
			//
			//  | = var
			//  | ·- Identifier = Thing
			//  | ·- | <missingtoken>
			//  | ·- = new
			//     ·- ( )
			//        ·-  <ERROR TOK>
			//        |   ·- Identifier = Thing
			//        |   ·- . = .
			//        ·-  ( )
			//        |   ·- = new
			//        |   ·- ( )
			//        |      ·- Identifier = Foo     | ThisToken
			//        |      ·- . = .                  |
			//        |      ·- Identifier = Bar     | 
			//        ·-  ) <ERROR TOK>
			//
			if (Expression is CallExpression CallExpr) {
				if (CallExpr.FunctionExpression is BinaryOperatorExpression Boe) {
					if (Boe.Operator==TokenType.Dot) {
						// Walks down left-nested dot chains, through calls on dotted targets, to
						// the innermost left operand so new wraps only it.
						while (true) {
							switch (Boe.Left) {
								case BinaryOperatorExpression BoeLeft when BoeLeft.Operator == TokenType.Dot:
									Boe = BoeLeft;
									continue;

								case CallExpression CallLeft:
									if (CallLeft.FunctionExpression is BinaryOperatorExpression CallFunction && CallFunction.Operator == TokenType.Dot) {
										Boe = CallFunction;
										continue;
									}
									break;
							}
							break;
						}

						((IBinaryOperatorNewParseletInterop)Boe).HACK_SetLeft(new NewExpression(token, Boe.Left));
						// The outer call is returned with new pushed inside, keeping later member
						// calls outside the new.
						return CallExpr;
					}
				}
			}

			return new NewExpression(token, Expression);
		}
	}
}
