#macro START_HP 100
enum Team { Red, Blue }
global.points = 0;
function heal(_who, _amount) {
	_who.hp += _amount;
	global.points += 1;
	return _amount;
}
var team = Team.Red;
heal(obj_hero, START_HP);
show_debug_message(team);
