/// @description Every kind of statement and expression, for the reprint round trip.
#macro MAX_HP 100
#macro Desktop:SCALE 2

enum Colour { Red, Green = 5, Blue }

// a function and a constructor with inheritance
function Shape(_x, _y = 0) constructor
{
	x = _x;
	y = _y;
	static area = function() { return 0; };
}

function Circle(_x, _y, _r) : Shape(_x, _y) constructor {
	r = _r;
	static area = function() { return pi * r * r; };
}

var shape = new Circle(1, 2, 3), total = 0;
delete shape;

/* block comment */
if (total == 0 and MAX_HP > 1) {
	total += 1;
} else if total != 2 then total -= 1 else {
	total *= 2;
}

for (var i = 0; i < 10; i++) {
	if (i mod 2 == 0) continue;
	total /= 2;
}

while (total > 0) total--;
repeat (3) { total <<= 1; total >>= 1; }
do {
	total |= 1; total &= 3; total ^= 2;
} until (total >= 3 || !true);

switch (total) {
	case 1:
	case Colour.Red:
		show_debug_message("one");
		break;
	default:
		exit;
}

with (obj_player) { hp = MAX_HP; }

try {
	throw { message: "oops", code: -(5) };
} catch (e) {
	show_debug_message(e.message);
} finally {
	total = undefined;
}

var list = ds_list_create(), map = ds_map_create(), grid = ds_grid_create(2, 2);
var arr = [1, 2.5, "three", [4]];
var str = { a: 1, b: [2], "c": { d: true } };
list[| 0] = map[? "k"] ?? grid[# 0, 1];
arr[@ 0] = str[$ "a"];
total ??= arr[0] > 1 ? ~arr[1] : -arr[2];
var template = $"total {total + 1} of {MAX_HP}";
var verbatim = @"raw \n text";
var method_call = shape.area();
global.score = 0;


