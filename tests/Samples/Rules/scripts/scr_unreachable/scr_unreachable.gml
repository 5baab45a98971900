function stop() {
	exit;
	show_debug_message("after exit");
}
if (false) {
	show_debug_message("never");
}
repeat (0) show_debug_message("none");
var pressed = false && keyboard_check(vk_space);
with (noone) show_debug_message("nobody");
