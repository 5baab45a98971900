var a = 1;
show_debug_message(a, 2;
