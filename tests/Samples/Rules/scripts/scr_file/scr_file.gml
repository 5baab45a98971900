file_find_next();
var found = file_find_first("*.txt", 0);
