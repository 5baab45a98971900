for (var i = 0; i < 3; i++) show_debug_message("x");
for (var j = 0; j < 3; j++) show_debug_message(j);
for (var i = 0; i < 3; i++) show_debug_message("y");
