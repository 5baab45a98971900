function halve(_value) {
	return _value div 2 == 1.5;
}
all.speed = 0;
draw_sprite(spr_missing, 0, 0, 0);
for (var k = 0; k < 3; k++) {
	show_debug_message("tick");
}
