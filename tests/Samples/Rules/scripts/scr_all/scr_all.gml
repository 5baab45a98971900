all.x = 1;
