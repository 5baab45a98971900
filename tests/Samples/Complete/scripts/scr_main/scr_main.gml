#macro MAX_SPEED 8
enum Dir { Left, Right }
function Point(_x, _y) constructor {
	px = _x;
	py = _y;
}
function move(_steps, _speed) {
	var total = _steps * _speed;
	return total;
}
var newest = new Point(1, 2);
newest.px = Dir.Right;
draw_sprite(spr_player, 0, 0, 0);
var sp = spr_player, steps = MAX_SPEED;
show_debug_message(obj_player.hp);
repeat (steps) {}
loop3
