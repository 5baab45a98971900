var n = irandom(9);
if (n div 2 == 1.5) show_debug_message("never");
if (n div 2 == 2) show_debug_message("maybe");
