function add(_a, _b) {
	return _a + _b;
	show_debug_message("never");
}

var s = "a" + 1;
var r = floor(10 / 3);
draw_set_alpha(0.5);
show_debug_message(add(1, add(2, 3)));
