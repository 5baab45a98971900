if (keyboard_check(vk_space)) {
	var inner = 1;
}
show_debug_message(inner);
show_debug_message(later);
var later = 2;
var later = 3;
