create table "Tb_Customer" (id int primary key, name text);
create table order_line (order_id int, line int, qty int, primary key (order_id, line));
create table note (body text);
