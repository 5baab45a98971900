speed_max = 4;
