score = 0;
