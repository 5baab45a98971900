score = 0;
show_debug_message(ghost, function() {});
